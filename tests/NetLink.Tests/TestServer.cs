/*
 * Serves HTTP on a free loopback port from a background loop that handles one request at a time.
 * For each request it stores the body and headers for the test to inspect, then answers with
 * StatusCode, a UTF-8 text content type and Body. The reply can be chunked or carry an oversized
 * header. The settings are read on every request, so a test can change them between runs, and
 * RequestHeaders and RequestBody always hold only the latest request.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Com.Zenvalor.Phoebe.NetLink.Tests
{
    /// <summary>
    /// 127.0.0.1上的HttpListener，记录收到的请求并返回设定的应答
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private HttpListener m_clListener = new HttpListener();

        public string Url;
        public int StatusCode = 200;
        public byte[] Body = new byte[0];
        /// <summary>
        /// 以chunked编码分两块发送应答
        /// </summary>
        public bool Chunked = false;
        /// <summary>
        /// 应答头中加入2000字节的X-Padding头
        /// </summary>
        public bool LongHeader = false;

        public NameValueCollection RequestHeaders;
        public byte[] RequestBody;

        public TestServer()
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            m_clListener.Prefixes.Add(Url);
            m_clListener.Start();
            Task.Run(() => Serve());
        }

        /// <summary>
        /// Binding to port 0 lets the operating system pick a port; the listener is then stopped
        /// and the number returned, so the port is free only at that moment.
        /// </summary>
        public static int FreePort()
        {
            TcpListener clTcpListener = new TcpListener(IPAddress.Loopback, 0);
            clTcpListener.Start();
            int nPort = ((IPEndPoint)clTcpListener.LocalEndpoint).Port;
            clTcpListener.Stop();
            return nPort;
        }

        private void Serve()
        {
            // Once Dispose closes the listener, GetContext throws and the loop ends.
            while (m_clListener.IsListening)
            {
                HttpListenerContext clContext;
                try
                {
                    clContext = m_clListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                MemoryStream clBody = new MemoryStream();
                // The whole request body is read before the reply is sent.
                clContext.Request.InputStream.CopyTo(clBody);
                RequestBody = clBody.ToArray();
                RequestHeaders = clContext.Request.Headers;

                HttpListenerResponse clResponse = clContext.Response;
                clResponse.StatusCode = StatusCode;
                clResponse.ContentType = "text/plain; charset=utf-8";
                if (LongHeader)
                {
                    clResponse.AddHeader("X-Padding", new string('p', 2000));
                }
                if (Chunked)
                {
                    clResponse.SendChunked = true;
                    // Flushing between the halves sends them as separate chunks; a 7-byte body
                    // goes out as 3 bytes and then 4.
                    clResponse.OutputStream.Write(Body, 0, Body.Length / 2);
                    clResponse.OutputStream.Flush();
                    clResponse.OutputStream.Write(Body, Body.Length / 2, Body.Length - Body.Length / 2);
                }
                else
                {
                    // A fixed Content-Length is set before any body bytes are written.
                    clResponse.ContentLength64 = Body.Length;
                    clResponse.OutputStream.Write(Body, 0, Body.Length);
                }
                clResponse.Close();
            }
        }

        public void Dispose()
        {
            m_clListener.Close();
        }
    }
}
