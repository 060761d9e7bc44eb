/*
 * Drives HTTPTrans the way its callers do: a test sets the static Proxy fields, and Run calls
 * SetProxy and then Transport, with a fresh Recorder collecting the callbacks. Meanwhile a local
 * TestServer records what arrived and returns the reply the test configured. The proxy tests start
 * real tinyproxy or danted processes through ProxyServer. Proxy is static state shared by every
 * test, so the assembly attribute turns off parallel runs and the constructor resets the proxy
 * fields. The assertions read the Recorder as soon as Run returns, so they rely on Transport
 * having delivered its callbacks by then.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Com.Zenvalor.Phoebe.PhoebeGlobal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Com.Zenvalor.Phoebe.NetLink.Tests
{
    /// <summary>
    /// 通过HTTPTrans进行传输，如调用者一样：设置Proxy，SetProxy()，Transport
    /// </summary>
    public class HttpTransTests : IDisposable
    {
        private HTTPTrans m_clTrans = new HTTPTrans();
        private TestServer m_clServer = new TestServer();
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own server, transport
        /// and temporary directory; Dispose deletes that directory recursively.
        /// </summary>
        private string m_sDir = Directory.CreateTempSubdirectory("phoebe-test").FullName;

        /// <summary>
        /// Proxy keeps whatever the previous test left in it, so the flag and credentials are
        /// cleared here. ProxyType and Port are not reset, but UseProxy sets both whenever a test
        /// turns the proxy on.
        /// </summary>
        public HttpTransTests()
        {
            Proxy.UsingFlag = false;
            // Both proxy processes listen only on loopback, so every proxy test connects to this
            // address.
            Proxy.IP = "127.0.0.1";
            Proxy.Username = "";
            Proxy.Password = "";
        }

        public void Dispose()
        {
            m_clServer.Dispose();
            Directory.Delete(m_sDir, true);
        }

        /// <summary>
        /// SetProxy runs before every Transport so that changes to Proxy made since the last run
        /// take effect. Some tests pass their own Guid because the transport uses it to name files.
        /// </summary>
        private Recorder Run(RequestData clRequestData, Guid clGuid)
        {
            Recorder clRecorder = new Recorder();
            m_clTrans.SetProxy();
            m_clTrans.Transport(clGuid, clRequestData, clRecorder.Callback);
            return clRecorder;
        }

        private Recorder Run(RequestData clRequestData)
        {
            return Run(clRequestData, Guid.NewGuid());
        }

        private RequestData NewRequest(string sMethod, string sContentType)
        {
            RequestData clRequestData = new RequestData();
            clRequestData.httpHead.HTTPHost = m_clServer.Url + "page?id=1";
            clRequestData.httpHead.HTTPMethod = sMethod;
            clRequestData.httpHead.HTTPContentType = sContentType;
            return clRequestData;
        }

        /// <summary>
        /// 一个文本部分和一个文件的multipart请求
        /// </summary>
        private RequestData NewMultipartRequest(string sFile)
        {
            RequestData clRequestData = NewRequest("POST", "multipart/form-data");
            clRequestData.RequestDataTexts.Add("Content-Disposition: form-data; name=\"title\"\r\n\r\n打印文件");
            clRequestData.UsingFile = true;
            RequestFile clRequestFile = new RequestFile();
            clRequestFile.FileName = sFile;
            clRequestFile.ContentInfo = "Content-Disposition: form-data; name=\"file\"; filename=\"报告.bin\"\r\nContent-Type: application/octet-stream\r\n\r\n";
            clRequestData.RequestDataFiles.Add(clRequestFile);
            return clRequestData;
        }

        /// <summary>
        /// 服务器应收到的multipart请求体
        /// </summary>
        private byte[] ExpectedMultipart(RequestData clRequestData, Encoding clEncoding, byte[] baFile)
        {
            // The transport generates the boundary, so the test reads it back from the
            // Content-Type header the server received. "boundary=" is 9 characters long, so
            // "multipart/form-data; boundary=abc" gives "abc".
            string sContentType = m_clServer.RequestHeaders["Content-Type"];
            string sBoundary = sContentType.Substring(sContentType.IndexOf("boundary=") + 9);
            // The expected layout puts "\r\n--boundary\r\n" before each part, then the raw file
            // bytes, then "\r\n--boundary--\r\n". The text is encoded with the encoding under
            // test, and the closing line in ASCII.
            string sText = "\r\n--" + sBoundary + "\r\n" + clRequestData.RequestDataTexts[0]
                + "\r\n--" + sBoundary + "\r\n" + ((RequestFile)clRequestData.RequestDataFiles[0]).ContentInfo;
            return clEncoding.GetBytes(sText).Concat(baFile).Concat(Encoding.ASCII.GetBytes("\r\n--" + sBoundary + "--\r\n")).ToArray();
        }

        /// <summary>
        /// Only the flag, the type and the port change; the address stays at the loopback address
        /// set in the constructor.
        /// </summary>
        private void UseProxy(ProxyTypes proxyType, int nPort)
        {
            Proxy.UsingFlag = true;
            Proxy.ProxyType = proxyType;
            Proxy.Port = nPort.ToString();
        }

        [Fact]
        public void GetIntoMemory()
        {
            m_clServer.Body = Encoding.UTF8.GetBytes("你好, phoebe");
            RequestData clRequestData = NewRequest("GET", null);
            clRequestData.httpHead.HTTPHost = clRequestData.httpHead.HTTPHost.Substring("http://".Length);
            clRequestData.httpHead.HTTPAuthorization = "Basic cGhvZWJlOjEyMw==";
            clRequestData.httpHead.AnonymouseUser = "guest-7";
            clRequestData.Tag = "tag-1";

            Recorder clRecorder = Run(clRequestData);

            Assert.Equal(new[] { ErrorCode.TransportOK }, clRecorder.Errors);
            Assert.Equal(m_clServer.Body, clRecorder.Response.ResponseDataArray);
            Assert.Equal("tag-1", clRecorder.Response.Tag);
            // Receive progress reports pairs of bytes so far and total, so the last report equals
            // the body length twice.
            Assert.Equal(new long[] { m_clServer.Body.Length, m_clServer.Body.Length }, clRecorder.Revs.Last());
            // The "source" header is added by the transport itself, not by the request.
            Assert.Equal("phoebe-1.0", m_clServer.RequestHeaders["source"]);
            Assert.Equal("Basic cGhvZWJlOjEyMw==", m_clServer.RequestHeaders["Authorization"]);
            Assert.Equal("guest-7", m_clServer.RequestHeaders["anony"]);
        }

        [Fact]
        public void GetIntoFile()
        {
            m_clServer.Body = Encoding.UTF8.GetBytes("new body");
            string sFile = Path.Combine(m_sDir, "page.html");
            File.WriteAllText(sFile, "old body");
            RequestData clRequestData = NewRequest("GET", null);
            clRequestData.ResponseUsingFile = true;
            clRequestData.ResponseFile = sFile;

            // 已存在的文件保留，新文件名为page_1.html
            Recorder clRecorder = Run(clRequestData);
            // The existing file is left alone and "_1" goes in before the extension, so page.html
            // becomes page_1.html.
            Assert.Equal("old body", File.ReadAllText(sFile));
            Assert.EndsWith("page_1.html", clRecorder.Response.ResponseDataFile);
            Assert.Equal(m_clServer.Body, File.ReadAllBytes(clRecorder.Response.ResponseDataFile));
            File.Delete(clRecorder.Response.ResponseDataFile);

            // UpdateDownload替换已存在的文件
            clRequestData.TransportType = TransType.UpdateDownload;
            // With UpdateDownload the given file itself is overwritten, replacing "old body".
            clRecorder = Run(clRequestData);
            Assert.Equal(sFile, clRecorder.Response.ResponseDataFile);
            Assert.Equal(m_clServer.Body, File.ReadAllBytes(sFile));

            // 未指定文件时写入数据目录下以Guid命名的临时文件
            Guid clGuid = Guid.NewGuid();
            // With an empty ResponseFile, the reply lands in the application data directory under
            // a name containing the Guid given to Transport.
            clRequestData.ResponseFile = "";
            clRecorder = Run(clRequestData, clGuid);
            Assert.StartsWith(PhoebeGlobalUtil.GetAppDataPath(), clRecorder.Response.ResponseDataFile);
            Assert.Contains(clGuid.ToString(), clRecorder.Response.ResponseDataFile);
            Assert.Equal(m_clServer.Body, File.ReadAllBytes(clRecorder.Response.ResponseDataFile));
            File.Delete(clRecorder.Response.ResponseDataFile);
        }

        [Fact]
        public void PostTextXml()
        {
            string sXml = "<order><name>数据</name></order>";
            RequestData clRequestData = NewRequest("POST", "text/xml");
            clRequestData.RequestDataTexts.Add(sXml);

            Recorder clRecorder = Run(clRequestData);

            // The body is sent as UTF-8, so Content-Length counts bytes: this string has 30
            // characters but 34 bytes, since each of its two Chinese characters takes 3 bytes.
            long lLength = Encoding.UTF8.GetByteCount(sXml);
            Assert.Equal(Encoding.UTF8.GetBytes(sXml), m_clServer.RequestBody);
            Assert.Equal("text/xml", m_clServer.RequestHeaders["Content-Type"]);
            Assert.Equal(lLength.ToString(), m_clServer.RequestHeaders["Content-Length"]);
            Assert.Equal(new long[] { lLength, lLength }, clRecorder.Sends.Last());
            Assert.NotNull(clRecorder.Response);
        }

        [Fact]
        public void PostMultipartUpload()
        {
            Guid clGuid = Guid.NewGuid();
            string sFile = Path.Combine(m_sDir, clGuid + ".bin");
            byte[] baFile = new byte[] { 0, 1, 2, 200, 255, 13, 10 };
            File.WriteAllBytes(sFile, baFile);
            RequestData clRequestData = NewMultipartRequest(sFile);
            clRequestData.TransportType = TransType.QuickCommonUpload;

            Recorder clRecorder = Run(clRequestData, clGuid);

            Assert.Equal(new[] { ErrorCode.TransportOK }, clRecorder.Errors);
            // Under QuickCommonUpload the text parts are expected in gbk; the Normal multipart
            // test below expects UTF-8.
            Assert.Equal(ExpectedMultipart(clRequestData, Encoding.GetEncoding("gbk"), baFile), m_clServer.RequestBody);
            Assert.Equal(m_clServer.RequestBody.Length, clRecorder.Sends.Last()[0]);
            // After a QuickCommonUpload the uploaded local file is expected to be gone.
            Assert.False(File.Exists(sFile));

            // 待发送的文件不存在
            clRecorder = Run(NewMultipartRequest(Path.Combine(m_sDir, "missing.bin")));
            // A missing file is reported alone, with no TransportOK and no response, so it is
            // detected before any connection is made.
            Assert.Equal(new[] { ErrorCode.LocalFileNotFound }, clRecorder.Errors);
            Assert.Null(clRecorder.Response);
        }

        [Fact]
        public void GetThroughHttpProxy()
        {
            m_clServer.Body = Encoding.UTF8.GetBytes("via proxy");
            using ProxyServer clTinyproxy = ProxyServer.StartTinyproxy("phoebe", "secret");
            using ProxyServer clDanted = ProxyServer.StartDanted();
            UseProxy(ProxyTypes.SOCKS5, clDanted.Port);
            // The result is not checked; this run only leaves a SOCKS setting in place, so the
            // next run checks that switching to the HTTP proxy takes effect.
            Run(NewRequest("GET", null));

            // 由socks代理改为http代理
            UseProxy(ProxyTypes.HTTP, clTinyproxy.Port);
            Proxy.Username = "phoebe";
            Proxy.Password = "secret";

            Recorder clRecorder = Run(NewRequest("GET", null));
            Assert.Equal(m_clServer.Body, clRecorder.Response.ResponseDataArray);
            // tinyproxy adds a Via header naming itself, which proves the request went through it.
            // The server replaces RequestHeaders on every request, so the next check sees only the
            // direct request.
            Assert.Contains("tinyproxy", m_clServer.RequestHeaders["Via"]);

            // 不使用代理时直接连接
            Proxy.UsingFlag = false;
            clRecorder = Run(NewRequest("GET", null));
            Assert.Equal(m_clServer.Body, clRecorder.Response.ResponseDataArray);
            Assert.Null(m_clServer.RequestHeaders["Via"]);
        }

        [Fact]
        public void ErrorCodes()
        {
            // 404
            m_clServer.StatusCode = 404;
            // A 404 gives only FileNotFound, with no TransportOK and no response.
            Recorder clRecorder = Run(NewRequest("GET", null));
            Assert.Equal(new[] { ErrorCode.FileNotFound }, clRecorder.Errors);
            Assert.Null(clRecorder.Response);

            // 应答文件无法写入
            m_clServer.StatusCode = 200;
            RequestData clRequestData = NewRequest("GET", null);
            clRequestData.ResponseUsingFile = true;
            // The directory does not exist, so writing fails after the connection succeeded: first
            // TransportOK, then FileIOError.
            clRequestData.ResponseFile = Path.Combine(m_sDir, "no-such-dir", "out.txt");
            clRecorder = Run(clRequestData);
            Assert.Equal(new[] { ErrorCode.TransportOK, ErrorCode.FileIOError }, clRecorder.Errors);

            // 无服务器监听：GET和POST
            string sHost = "http://127.0.0.1:" + TestServer.FreePort() + "/";
            clRequestData = NewRequest("GET", null);
            clRequestData.httpHead.HTTPHost = sHost;
            Assert.Equal(new[] { ErrorCode.WebException }, Run(clRequestData).Errors);
            clRequestData = NewRequest("POST", "text/xml");
            clRequestData.httpHead.HTTPHost = sHost;
            clRequestData.RequestDataTexts.Add("<a/>");
            Assert.Equal(new[] { ErrorCode.WebException }, Run(clRequestData).Errors);
        }

        [Fact]
        public void Socks5GetChunkedBody()
        {
            m_clServer.Body = Encoding.UTF8.GetBytes("分块传输的中文内容：你好，Phoebe！");
            m_clServer.Chunked = true;
            using ProxyServer clDanted = ProxyServer.StartDanted();
            UseProxy(ProxyTypes.SOCKS5, clDanted.Port);
            RequestData clRequestData = NewRequest("GET", null);
            clRequestData.Tag = "socks";

            Recorder clRecorder = Run(clRequestData);

            // A run through a SOCKS proxy reports TransportOK twice, compared with once on a
            // direct connection.
            Assert.Equal(new[] { ErrorCode.TransportOK, ErrorCode.TransportOK }, clRecorder.Errors);
            Assert.Equal(m_clServer.Body, clRecorder.Response.ResponseDataArray);
            Assert.Equal("socks", clRecorder.Response.Tag);

            // 超过1024字节的应答头
            m_clServer.LongHeader = true;
            clRecorder = Run(clRequestData);
            Assert.Equal(m_clServer.Body, clRecorder.Response.ResponseDataArray);

            // chunked应答写入文件
            clRequestData.ResponseUsingFile = true;
            clRequestData.ResponseFile = Path.Combine(m_sDir, "chunked.txt");
            Run(clRequestData);
            Assert.Equal(m_clServer.Body, File.ReadAllBytes(clRequestData.ResponseFile));
        }

        [Fact]
        public void Socks4PostMultipartIntoFile()
        {
            m_clServer.Body = Encoding.UTF8.GetBytes("已保存");
            string sFile = Path.Combine(m_sDir, "upload.bin");
            byte[] baFile = Encoding.UTF8.GetBytes("文件内容\r\nline 2");
            File.WriteAllBytes(sFile, baFile);
            RequestData clRequestData = NewMultipartRequest(sFile);
            clRequestData.ResponseUsingFile = true;
            clRequestData.ResponseFile = Path.Combine(m_sDir, "answer.txt");
            using ProxyServer clDanted = ProxyServer.StartDanted();
            UseProxy(ProxyTypes.SOCKS4, clDanted.Port);

            Recorder clRecorder = Run(clRequestData);

            // The response file does not exist yet, so it is used under its own name, as the next
            // assertion shows.
            Assert.Equal(ExpectedMultipart(clRequestData, Encoding.UTF8, baFile), m_clServer.RequestBody);
            Assert.Equal(clRequestData.ResponseFile, clRecorder.Response.ResponseDataFile);
            Assert.Equal(m_clServer.Body, File.ReadAllBytes(clRequestData.ResponseFile));

            // 表单POST
            clRequestData = NewRequest("POST", "application/x-www-form-urlencoded");
            clRequestData.RequestDataTexts.Add("a=1&b=2");
            Run(clRequestData);
            Assert.Equal("application/x-www-form-urlencoded", m_clServer.RequestHeaders["Content-Type"]);
        }

        [Fact]
        public void SocksErrorCodes()
        {
            // 代理端口无监听
            UseProxy(ProxyTypes.SOCKS5, TestServer.FreePort());
            Recorder clRecorder = Run(NewRequest("GET", null));
            // When the proxy connection itself fails, only WebException is reported.
            Assert.Equal(new[] { ErrorCode.WebException }, clRecorder.Errors);

            // 经代理得到404
            using ProxyServer clDanted = ProxyServer.StartDanted();
            UseProxy(ProxyTypes.SOCKS5, clDanted.Port);
            m_clServer.StatusCode = 404;
            clRecorder = Run(NewRequest("GET", null));
            // Through the proxy, the two TransportOK reports come before FileNotFound, and still
            // no response is delivered.
            Assert.Equal(new[] { ErrorCode.TransportOK, ErrorCode.TransportOK, ErrorCode.FileNotFound }, clRecorder.Errors);
            Assert.Null(clRecorder.Response);
        }
    }
}
