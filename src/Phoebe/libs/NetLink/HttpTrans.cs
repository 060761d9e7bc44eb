/*
 * Sends one HTTP request described by a RequestData and reports connection status, send and
 * receive progress, errors and the finished ResponseData through a Callback. SetProxy runs first
 * and turns the proxy settings into either a WebProxy, a SOCKS ProxySocket or neither. A non-null
 * ProxySocket sends Transport down a hand-built socket path: TransportBySocksProxy, then
 * PostRequestBySocksProxy, then ResponseBySocksProxy, which writes the request text itself and
 * parses the raw reply, including Content-Length and chunked bodies. Otherwise HttpWebRequest is
 * used, with PostRequest writing the body and Response reading the reply. In both paths
 * GetContentLength runs before any body byte is written, because it fixes the length and the
 * multipart boundary that the writers reuse. The async connect callbacks and the waiting code
 * share TimeoutObject and IsConnectionSuccessful.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Com.Zenvalor.Phoebe.PhoebeGlobal;
using Org.Mentalis.Network.ProxySocket;
using System.Text;
using System.IO;

namespace Com.Zenvalor.Phoebe.NetLink
{
    /// <summary>
    /// http传输协议
    /// </summary>
    public class HTTPTrans : Protocal
    {
        /// <summary>
        /// Source信息
        /// </summary>
        private const string m_sSource = "phoebe-1.0";

        /// <summary>
        /// 在传输过程中使用的代理
        /// </summary>
        public WebProxy m_cRecentProxy = null;
        /// <summary>
        /// 在传输过程中使用的socks代理
        /// </summary>
        public ProxySocket m_cSocksProxy = null;
        /// <summary>
        /// 基本的HTTP/1.1传输对象
        /// </summary>
        private HttpWebRequest m_clHttpWebRequest = null;
        /// <summary>
        /// 用于获得网络应答信息的对象
        /// </summary>
        private HttpWebResponse clHttpWebResponse = null;
        /// <summary>
        /// 用于发送请求数据流的Stream对象
        /// </summary>
        private Stream clRequestStream = null;
        /// <summary>
        /// 用于判断BeginGetRequestStreamCallback中连接是否成功
        /// </summary>
        private int IsConnectionSuccessful = 0;
        /// <summary>
        /// 超时标志
        /// </summary>
        private ManualResetEvent TimeoutObject = new ManualResetEvent(false);

        /// <summary>
        /// 注册代码页编码，上传类型的传输使用gbk编码
        /// </summary>
        static HTTPTrans()
        {
            // Registers the code-page encodings so that Encoding.GetEncoding("gbk") in the upload
            // paths can resolve. On .NET Core and later only a few encodings are built in, and
            // without this registration the gbk lookup throws. Doing it in the static constructor
            // makes it happen once, before any instance encodes a body.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// 设置代理服务器
        /// </summary>
        public override void SetProxy()
        {
            // Turns the Proxy settings into the objects Transport will use: m_cRecentProxy for an
            // HTTP proxy, m_cSocksProxy for SOCKS, or neither. Transport chooses the socks path
            // only from m_cSocksProxy being non-null. ResponseBySocksProxy closes that socket in
            // its finally block, so a later socks transfer needs SetProxy to run again and create
            // a new one.
            if (Proxy.UsingFlag == false)
            {
                // With the flag off both objects are cleared, so Transport takes the
                // HttpWebRequest path and sets its Proxy to null. In .NET a null Proxy sends the
                // request directly and bypasses any system default proxy.
                m_cRecentProxy = null;
                m_cSocksProxy = null;; return;
            }
            // When the flag is on but IP or Port is empty, neither field is touched, so whatever
            // objects an earlier call built stay in effect.
            if (Proxy.IP != "" && Proxy.Port != "")
            {
                // Every proxy type other than HTTP falls to the else branch and gets a
                // ProxySocket.
                if (Proxy.ProxyType == PhoebeGlobal.ProxyTypes.HTTP)
                {
                    // The socks socket has to be cleared here because Transport checks
                    // m_cSocksProxy before anything else; a leftover socket would take precedence
                    // over the new HTTP proxy.
                    m_cSocksProxy = null;
                    m_cRecentProxy = new WebProxy();
                    // The address is built as text, so a Port that is not a number makes the Uri
                    // constructor throw UriFormatException out of SetProxy.
                    m_cRecentProxy.Address = (new Uri("http://" + Proxy.IP + ":" + Proxy.Port));
                    // Credentials are attached only when both name and password are non-empty; if
                    // either one is missing, the proxy is used without authentication.
                    if (Proxy.Username != "" && Proxy.Password != "")
                    {
                        m_cRecentProxy.Credentials = new NetworkCredential(Proxy.Username, Proxy.Password);
                    }
                }
                else
                {
                    m_cRecentProxy = null;
                    // IPAddress.Parse accepts only a literal IP address, so a host name in
                    // Proxy.IP throws FormatException here, and int.Parse does the same for a
                    // non-numeric port. The socket is created new on each call, so any earlier
                    // socket in the field is simply replaced.
                    m_cSocksProxy = new ProxySocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    m_cSocksProxy.ProxyEndPoint = new IPEndPoint(IPAddress.Parse(Proxy.IP), int.Parse(Proxy.Port));
                    m_cSocksProxy.ProxyUser = Proxy.Username;
                    m_cSocksProxy.ProxyPass = Proxy.Password;
                    // Starting from None means a type that is neither SOCKS4 nor SOCKS5 leaves the
                    // socket with no proxy protocol selected, since the switch below has no
                    // default branch.
                    m_cSocksProxy.ProxyType = Org.Mentalis.Network.ProxySocket.ProxyTypes.None;
                    switch (Proxy.ProxyType)
                    {
                        case PhoebeGlobal.ProxyTypes.SOCKS4:
                            m_cSocksProxy.ProxyType = Org.Mentalis.Network.ProxySocket.ProxyTypes.Socks4;
                            break;
                        case PhoebeGlobal.ProxyTypes.SOCKS5:
                            m_cSocksProxy.ProxyType = Org.Mentalis.Network.ProxySocket.ProxyTypes.Socks5;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// 处理网络异常错误状态（WebExceptionStatus）
        /// </summary>
        /// <param name="status">WebException异常产生时返回的错误状态</param>
        /// <param name="clGuid">非空Guid返回值，用于标识对象。错误码会在 ResponseDelegate 中为 NetLink 返回</param>
        /// <param name="clRequestData">用于终端调用asynchronize函数或transport函数时，保存请求的数据及状态。</param>
        /// <param name="clCallback">非空的Callback对象实例，用于回调协议栈状态</param>
        private void DealWebExceptionStatus(WebExceptionStatus status, Guid clGuid, RequestData clRequestData, Callback clCallback)
        {
            // Only ProtocolError maps to FileNotFound; HttpWebRequest raises it when the server
            // answers with an HTTP error status such as 404 or 500. Every other status, including
            // the Timeout that PostRequest passes in by hand, is reported as WebException. The
            // Guid and the request data are handed through unchanged so the receiver can match the
            // error to its request.
            if (status == WebExceptionStatus.ProtocolError) 
            {
                clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.FileNotFound, clRequestData);
            }
            else
            {
                clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.WebException, clRequestData);
            }
        }

        /// <summary>
        /// 修改Http长度信息
        /// </summary>
        /// <param name="clHttpWebRequest">进行修改的http对象</param>
        /// <param name="clRequestData">待解析的请求数据</param>
        /// <param name="baBoundaryBytes">boundary分割数据串</param>
        /// <param name="baBoundaryBytesEnd">boundary结束数据串</param>
        /// <returns>该请求需要的长度</returns>
        private long GetContentLength(ref HttpWebRequest clHttpWebRequest, ref RequestData clRequestData, ref byte[] baBoundaryBytes, ref byte[] baBoundaryBytesEnd)
        {
            // Computes the exact number of body bytes PostRequest will write, sets ContentType on
            // the request, and fills the two boundary arrays for multipart. The sum must follow
            // the same part order and the same gbk-or-UTF-8 choice as PostRequest, because write
            // buffering is off and ContentLength is set to this value before any byte is sent.
            // File sizes come from FileInfo.Length, which throws FileNotFoundException for a
            // missing file; PostRequest catches that and reports LocalFileNotFound.
            long lSizeOfStreamName = 0;
            string sBoundary = null;
            byte[] baResult = null;
            if (clRequestData.httpHead.HTTPContentType == "multipart/form-data")
            {
                // The boundary is 28 dashes plus the current tick count in hex, so it differs
                // between calls. Each separator is CRLF, two dashes, the boundary and CRLF; the
                // closing marker ends with two extra dashes before its CRLF. With a 15-digit tick
                // value the separator is 4 + 43 + 2 = 49 bytes and the closing marker is 4 + 43 +
                // 4 = 51 bytes.
                sBoundary = "----------------------------" +
                    DateTime.Now.Ticks.ToString("x");
                clHttpWebRequest.ContentType = "multipart/form-data; boundary=" +
                    sBoundary;
                baBoundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" +
                    sBoundary + "\r\n");
                baBoundaryBytesEnd = System.Text.Encoding.ASCII.GetBytes("\r\n--" +
                    sBoundary + "--\r\n");
                // Each text part costs one separator plus its encoded bytes. For example, the text
                // "abc" in UTF-8 adds 49 + 3 = 52 bytes with the 49-byte separator above.
                for (int p = 0; p < clRequestData.RequestDataTexts.Count; p++)
                {
                    string sContent = (string)(clRequestData.RequestDataTexts[p]);
                    // The six listed upload transport types encode text as gbk; every other type
                    // uses UTF-8. The same test appears wherever body bytes are counted or
                    // written. The count and the writes agree only while every copy of this list
                    // stays identical.
                    if (clRequestData.TransportType == TransType.AnonymouesUpload
                        || clRequestData.TransportType == TransType.PrintCommonUpload
                        || clRequestData.TransportType == TransType.PrintSynchronousUpload
                        || clRequestData.TransportType == TransType.QuickCommonUpload
                        || clRequestData.TransportType == TransType.QuickPrintUpload
                        || clRequestData.TransportType == TransType.QuickSynchronousUpload)
                    {
                        baResult = System.Text.Encoding.GetEncoding("gbk").GetBytes(sContent);
                    }
                    else
                    {
                        baResult = System.Text.Encoding.UTF8.GetBytes(sContent);
                    }
                    lSizeOfStreamName = lSizeOfStreamName + baBoundaryBytes.Length + baResult.Length;
                }

                // Each file part costs a separator, its encoded ContentInfo text and the file's
                // current size on disk. Continuing the example, a 1000-byte file with 20 bytes of
                // ContentInfo adds 49 + 20 + 1000 = 1069 bytes. The closing marker then brings the
                // total to 52 + 1069 + 51 = 1172.
                if (clRequestData.UsingFile == true)
                {
                    for (int i = 0; i < clRequestData.RequestDataFiles.Count; i++)
                    {
                        FileInfo clFileInfo = new FileInfo(((RequestFile)clRequestData.RequestDataFiles[i]).FileName);
                        string sContent = ((RequestFile)clRequestData.RequestDataFiles[i]).ContentInfo;
                        if (clRequestData.TransportType == TransType.AnonymouesUpload
                            || clRequestData.TransportType == TransType.PrintCommonUpload
                            || clRequestData.TransportType == TransType.PrintSynchronousUpload
                            || clRequestData.TransportType == TransType.QuickCommonUpload
                            || clRequestData.TransportType == TransType.QuickPrintUpload
                            || clRequestData.TransportType == TransType.QuickSynchronousUpload)
                        {
                            baResult = System.Text.Encoding.GetEncoding("gbk").GetBytes(sContent);
                        }
                        else
                        {
                            baResult = System.Text.Encoding.UTF8.GetBytes(sContent);
                        }
                        lSizeOfStreamName = lSizeOfStreamName + baBoundaryBytes.Length + baResult.Length + clFileInfo.Length;
                    }
                }
                //length
                lSizeOfStreamName += baBoundaryBytesEnd.Length;
            }
            else
            {   //text/xml or application/x-www-form-urlencoded
                // For non-multipart bodies, ContentType is set only for these two exact values.
                // Any other HTTPContentType leaves it unset, and the parts are counted with no
                // separators at all.
                if (clRequestData.httpHead.HTTPContentType == "text/xml")
                {
                    clHttpWebRequest.ContentType = "text/xml";
                }
                else if (clRequestData.httpHead.HTTPContentType == "application/x-www-form-urlencoded")
                {
                    clHttpWebRequest.ContentType = "application/x-www-form-urlencoded";
                }

                // Text parts are simply concatenated, so the length is the sum of their encoded
                // sizes; "a=1" and "&b=2" give 3 + 4 = 7 bytes.
                for (int p = 0; p < clRequestData.RequestDataTexts.Count; p++)
                {
                    string sContent = (string)(clRequestData.RequestDataTexts[p]);
                    if (clRequestData.TransportType == TransType.AnonymouesUpload
                        || clRequestData.TransportType == TransType.PrintCommonUpload
                        || clRequestData.TransportType == TransType.PrintSynchronousUpload
                        || clRequestData.TransportType == TransType.QuickCommonUpload
                        || clRequestData.TransportType == TransType.QuickPrintUpload
                        || clRequestData.TransportType == TransType.QuickSynchronousUpload)
                    {
                        baResult = System.Text.Encoding.GetEncoding("gbk").GetBytes(sContent);
                    }
                    else
                    {
                        baResult = System.Text.Encoding.UTF8.GetBytes(sContent);
                    }
                    lSizeOfStreamName += baResult.Length;
                }
                // Files add their ContentInfo bytes plus the file length, again with nothing
                // between parts. This matches PostRequest, which writes no separator when the type
                // is not multipart.
                if (clRequestData.UsingFile == true)
                {
                    for (int i = 0; i < clRequestData.RequestDataFiles.Count; i++)
                    {
                        FileInfo clFileInfo = new FileInfo(((RequestFile)clRequestData.RequestDataFiles[i]).FileName);
                        string sContent = ((RequestFile)clRequestData.RequestDataFiles[i]).ContentInfo;
                        if (clRequestData.TransportType == TransType.AnonymouesUpload
                            || clRequestData.TransportType == TransType.PrintCommonUpload
                            || clRequestData.TransportType == TransType.PrintSynchronousUpload
                            || clRequestData.TransportType == TransType.QuickCommonUpload
                            || clRequestData.TransportType == TransType.QuickPrintUpload
                            || clRequestData.TransportType == TransType.QuickSynchronousUpload)
                        {
                            baResult = System.Text.Encoding.GetEncoding("gbk").GetBytes(sContent);
                        }
                        else
                        {
                            baResult = System.Text.Encoding.UTF8.GetBytes(sContent);
                        }
                        lSizeOfStreamName = lSizeOfStreamName + baResult.Length + clFileInfo.Length;
                    }
                }
            }
            // Zero texts and no files give 0 for plain bodies, and only the 51-byte closing marker
            // for multipart.
            return lSizeOfStreamName;
        }

        /// <summary>
        /// 当采用socks代理传输时，修改Http长度信息
        /// </summary>
        /// <param name="sHeader">待修改的含http头的url发送字符串</param>
        /// <param name="clRequestData">待解析的请求数据</param>
        /// <param name="baBoundaryBytes">boundary分割数据串</param>
        /// <param name="baBoundaryBytesEnd">boundary结束数据串</param>
        /// <returns>该请求需要的长度</returns>
        private long GetContentLength(ref string sHeader, ref RequestData clRequestData, ref byte[] baBoundaryBytes, ref byte[] baBoundaryBytesEnd)
        {
            // Gives the same count as the HttpWebRequest overload, but for the socks path. Instead
            // of setting a property, it appends a Content-Type line ending in CRLF to the header
            // text. PostRequestBySocksProxy later completes that header with Content-Length and
            // the blank line. The header line and the separator arrays come from this one call, so
            // they share the same clock-based boundary.
            long lSizeOfStreamName = 0;
            string sBoundary = null;
            byte[] baResult = null;
            if (clRequestData.httpHead.HTTPContentType == "multipart/form-data")
            {
                sBoundary = "----------------------------" +
                    DateTime.Now.Ticks.ToString("x");
                // The header names the boundary without the leading CRLF and dashes that the
                // separators add in front of it, as the multipart/form-data format expects.
                sHeader = sHeader + "Content-Type: multipart/form-data; boundary=" +
                    sBoundary + "\r\n";
                baBoundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" +
                    sBoundary + "\r\n");
                baBoundaryBytesEnd = System.Text.Encoding.ASCII.GetBytes("\r\n--" +
                    sBoundary + "--\r\n");
                for (int p = 0; p < clRequestData.RequestDataTexts.Count; p++)
                {
                    string sContent = (string)(clRequestData.RequestDataTexts[p]);
                    if (clRequestData.TransportType == TransType.AnonymouesUpload
                        || clRequestData.TransportType == TransType.PrintCommonUpload
                        || clRequestData.TransportType == TransType.PrintSynchronousUpload
                        || clRequestData.TransportType == TransType.QuickCommonUpload
                        || clRequestData.TransportType == TransType.QuickPrintUpload
                        || clRequestData.TransportType == TransType.QuickSynchronousUpload)
                    {
                        baResult = System.Text.Encoding.GetEncoding("gbk").GetBytes(sContent);
                    }
                    else
                    {
                        baResult = System.Text.Encoding.UTF8.GetBytes(sContent);
                    }
                    lSizeOfStreamName = lSizeOfStreamName + baBoundaryBytes.Length + baResult.Length;
                }

                if (clRequestData.UsingFile == true)
                {
                    for (int i = 0; i < clRequestData.RequestDataFiles.Count; i++)
                    {
                        FileInfo clFileInfo = new FileInfo(((RequestFile)clRequestData.RequestDataFiles[i]).FileName);
                        string sContent = ((RequestFile)clRequestData.RequestDataFiles[i]).ContentInfo;
                        if (clRequestData.TransportType == TransType.AnonymouesUpload
                            || clRequestData.TransportType == TransType.PrintCommonUpload
                            || clRequestData.TransportType == TransType.PrintSynchronousUpload
                            || clRequestData.TransportType == TransType.QuickCommonUpload
                            || clRequestData.TransportType == TransType.QuickPrintUpload
                            || clRequestData.TransportType == TransType.QuickSynchronousUpload)
                        {
                            baResult = System.Text.Encoding.GetEncoding("gbk").GetBytes(sContent);
                        }
                        else
                        {
                            baResult = System.Text.Encoding.UTF8.GetBytes(sContent);
                        }
                        lSizeOfStreamName = lSizeOfStreamName + baBoundaryBytes.Length + baResult.Length + clFileInfo.Length;
                    }
                }
                //length
                lSizeOfStreamName += baBoundaryBytesEnd.Length;
            }
            else
            {
                // Unlike the other overload, any value other than the urlencoded type is sent as
                // text/xml, even one that is not text/xml, so the socks header always carries a
                // Content-Type line.
                sHeader = sHeader + "Content-Type: " + (clRequestData.httpHead.HTTPContentType == "application/x-www-form-urlencoded" ? "application/x-www-form-urlencoded" : "text/xml") + "\r\n";

                for (int p = 0; p < clRequestData.RequestDataTexts.Count; p++)
                {
                    string sContent = (string)(clRequestData.RequestDataTexts[p]);
                    if (clRequestData.TransportType == TransType.AnonymouesUpload
                        || clRequestData.TransportType == TransType.PrintCommonUpload
                        || clRequestData.TransportType == TransType.PrintSynchronousUpload
                        || clRequestData.TransportType == TransType.QuickCommonUpload
                        || clRequestData.TransportType == TransType.QuickPrintUpload
                        || clRequestData.TransportType == TransType.QuickSynchronousUpload)
                    {
                        baResult = System.Text.Encoding.GetEncoding("gbk").GetBytes(sContent);
                    }
                    else
                    {
                        baResult = System.Text.Encoding.UTF8.GetBytes(sContent);
                    }
                    lSizeOfStreamName += baResult.Length;
                }
                if (clRequestData.UsingFile == true)
                {
                    for (int i = 0; i < clRequestData.RequestDataFiles.Count; i++)
                    {
                        FileInfo clFileInfo = new FileInfo(((RequestFile)clRequestData.RequestDataFiles[i]).FileName);
                        string sContent = ((RequestFile)clRequestData.RequestDataFiles[i]).ContentInfo;
                        if (clRequestData.TransportType == TransType.AnonymouesUpload
                            || clRequestData.TransportType == TransType.PrintCommonUpload
                            || clRequestData.TransportType == TransType.PrintSynchronousUpload
                            || clRequestData.TransportType == TransType.QuickCommonUpload
                            || clRequestData.TransportType == TransType.QuickPrintUpload
                            || clRequestData.TransportType == TransType.QuickSynchronousUpload)
                        {
                            baResult = System.Text.Encoding.GetEncoding("gbk").GetBytes(sContent);
                        }
                        else
                        {
                            baResult = System.Text.Encoding.UTF8.GetBytes(sContent);
                        }
                        // The file size read here must still hold when PostRequestBySocksProxy
                        // streams the file, because the Content-Length header is fixed from this
                        // sum before the body goes out.
                        lSizeOfStreamName = lSizeOfStreamName + baResult.Length + clFileInfo.Length;
                    }
                }
            }
            return lSizeOfStreamName;
        }

        /// <summary>
        /// 结束异步请求输入流
        /// </summary>
        /// <param name="asyncresult">异步状态</param>
        private void EndGetRequestStreamCallback(IAsyncResult asyncresult)
        {
            // Runs when the BeginGetRequestStream started by PostRequest completes, and stores the
            // stream in clRequestStream for PostRequest to write to. The flag becomes 1 only after
            // EndGetRequestStream returns, so a connection failure leaves it at 0. The event is
            // set in finally, so PostRequest's wait ends on failure as well as on success instead
            // of running out its 15 seconds.
            try
            {
                IsConnectionSuccessful = 0;
                clRequestStream = m_clHttpWebRequest.EndGetRequestStream(asyncresult);
                IsConnectionSuccessful = 1;
            }
            catch (Exception)
            {
                IsConnectionSuccessful = 0; ;
            }
            finally
            {
                TimeoutObject.Set();
            }
        }
        
        /// <summary>
        /// 传输数据
        /// </summary>
        /// <param name="clGuid">非空Guid返回值，用于标识对象。</param>
        /// <param name="clRequestData">传入传输请求数据</param>
        /// <param name="clCallback">非空Callback对象实例，用于返回结果消息</param>
        public override void Transport(Guid clGuid, RequestData clRequestData, Callback clCallback)
        {
            // A non-null socks socket left by SetProxy sends the whole transfer down the
            // hand-built socket path, and nothing below runs.
            if (m_cSocksProxy != null)
            {
                TransportBySocksProxy(clGuid, clRequestData, clCallback);
                return;
            }
            //url
            Uri clUri = null;
            if (clRequestData.httpHead.HTTPHost.StartsWith("http://"))
            {
                clUri = new Uri(clRequestData.httpHead.HTTPHost);
            }
            else
            {
                clUri = new Uri("http://" + clRequestData.httpHead.HTTPHost);
            }
            // The request is kept in m_clHttpWebRequest because EndGetRequestStreamCallback reads
            // it from there to finish the async stream request.
            m_clHttpWebRequest = (HttpWebRequest)WebRequest.Create(clUri);
            m_clHttpWebRequest.Method = clRequestData.httpHead.HTTPMethod;
            // The Headers.Add overload that takes one "name: value" string splits it at the colon,
            // adding a source header carrying m_sSource.
            m_clHttpWebRequest.Headers.Add("source: " + m_sSource);

            m_clHttpWebRequest.PreAuthenticate = true;
            // The Authorization header is added only when the caller supplied a value, and that
            // value is sent exactly as given.
            if (clRequestData.httpHead.HTTPAuthorization != null)
            {
                m_clHttpWebRequest.Headers.Add("Authorization: " + clRequestData.httpHead.HTTPAuthorization);
            }
            // ReadWriteTimeout limits each read from or write to the request and response streams
            // to 15 seconds. The connect wait in PostRequest has its own separate 15-second timer.
            m_clHttpWebRequest.ReadWriteTimeout = 15 * 1000;
            m_clHttpWebRequest.Proxy = m_cRecentProxy;
            // Without write buffering the body goes straight to the connection, so large uploads
            // are not held in memory. This requires ContentLength to be set before the stream is
            // requested, which PostRequest does using GetContentLength.
            m_clHttpWebRequest.AllowWriteStreamBuffering = false;
            // KeepAlive false sends Connection: close, so each transfer opens a new connection.
            // The ServicePoint settings apply to all requests for the same host: up to 1000
            // connections, an idle time of -1 that never expires, and no Expect: 100-continue.
            // Without that expectation, the body follows the headers at once instead of waiting
            // for a 100 reply.
            m_clHttpWebRequest.KeepAlive = false;
            m_clHttpWebRequest.ServicePoint.ConnectionLimit = 1000;           //增大连接数限制
            m_clHttpWebRequest.ServicePoint.MaxIdleTime = -1;
			m_clHttpWebRequest.ServicePoint.Expect100Continue = false;
            //匿名相关
            if (clRequestData.httpHead.AnonymouseUser != null)
            {
                // The anony header is sent only when an anonymous user value is present.
                m_clHttpWebRequest.Headers.Add("anony: " + clRequestData.httpHead.AnonymouseUser);
            }

            // Only POST sends a body; every other method goes straight to Response with no request
            // body. When PostRequest returns false it has already reported the error through the
            // callback, so Response is skipped.
            if (clRequestData.httpHead.HTTPMethod == "POST")
            {
                if (PostRequest(clGuid, m_clHttpWebRequest, clRequestData, clCallback) == false)
                {
                    return;
                }
                Response(clGuid, m_clHttpWebRequest, clRequestData, clCallback);
            }
            else
            {
                Response(clGuid, m_clHttpWebRequest, clRequestData, clCallback);
            }
        }

        /// <summary>
        /// 进行POST方法的请求工作
        /// </summary>
        /// <param name="clGuid">非空Guid返回值，用于标识对象。</param>
        /// <param name="clHttpWebRequest">进行传输的http对象</param>
        /// <param name="clRequestData">待解析的请求数据</param>
        /// <param name="clCallback">非空的Callback对象实例，用于回调协议栈状态</param>
        /// <returns>post请求是否正常进行</returns>
        private bool PostRequest(Guid clGuid, HttpWebRequest clHttpWebRequest, RequestData clRequestData, Callback clCallback)
        {
            // Writes the body in the order GetContentLength counted. First come the text parts,
            // then each file's ContentInfo followed by its contents in 100 KB pieces, then the
            // closing marker for multipart. Progress goes to ExecuteSendDelegate as a running
            // total against the precomputed length. Every failure is reported through the callback
            // and returns false. The finally block closes the current file and the request stream;
            // closing the request stream completes the upload before Response asks for the reply.
            FileStream clFileStream = null;
            try
            {
            long lDataHasSend = 0; long lDataTotal = 0; int nBufferLength = 102400; byte[] baBuffer = new byte[nBufferLength];
            int nReadSize = 0; byte[] baBoundaryBytes = null; byte[] baBoundaryBytesEnd = null;
            long lSizeOfStreamName = 0;
            try
            {
                // A missing or unreadable file is caught here, before the connection is requested,
                // so nothing is sent for a request whose files cannot be measured.
                lSizeOfStreamName = GetContentLength(ref clHttpWebRequest, ref clRequestData, ref baBoundaryBytes, ref baBoundaryBytesEnd);
            }
            catch (FileNotFoundException)
            {
                clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.LocalFileNotFound, clRequestData);
                return false;
            }
            catch (IOException)
            {
                clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.FileIOError, clRequestData);
                return false;
            }
            // ContentLength has to be set before BeginGetRequestStream because write buffering is
            // off; the same value also serves as the progress total.
            clHttpWebRequest.ContentLength = lSizeOfStreamName;

            lDataTotal = clHttpWebRequest.ContentLength;
            // The event and the flag are cleared before starting, so a signal or success left from
            // an earlier transfer on this instance cannot be taken for this one.
            TimeoutObject.Reset();
            IsConnectionSuccessful = 0;
            clHttpWebRequest.BeginGetRequestStream(new AsyncCallback(EndGetRequestStreamCallback), null);
            // WaitOne returns true when the callback has run, and the flag then tells success from
            // failure. A false return means 15000 ms passed with no callback; it is reported
            // through DealWebExceptionStatus as a Timeout, which becomes the WebException code. In
            // both failure cases nothing has been written yet.
            if (TimeoutObject.WaitOne(15000, false))
            {
                if (IsConnectionSuccessful == 0)
                {
                    clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.WebException, clRequestData);
                    return false;
                }
            }
            else
            {
                DealWebExceptionStatus(WebExceptionStatus.Timeout, clGuid, clRequestData, clCallback);
                return false;
            }

            // The running total counts bytes the same way GetContentLength did. After the final
            // part it equals ContentLength, provided the files have not changed size since they
            // were measured.
            lDataHasSend = 0;
            //  text data
            for (int i = 0; i < clRequestData.RequestDataTexts.Count; i++)
            {
                // In multipart mode each part starts with the separator, and the separator's bytes
                // are added to the total together with the part's own bytes.
                if (clRequestData.httpHead.HTTPContentType == "multipart/form-data")
                {
                    clRequestStream.Write(baBoundaryBytes, 0, baBoundaryBytes.Length);
                }
                string sContent = (string)(clRequestData.RequestDataTexts[i]);
                byte[] baResult;
                if (clRequestData.TransportType == TransType.AnonymouesUpload
                    || clRequestData.TransportType == TransType.PrintCommonUpload
                    || clRequestData.TransportType == TransType.PrintSynchronousUpload
                    || clRequestData.TransportType == TransType.QuickCommonUpload
                    || clRequestData.TransportType == TransType.QuickPrintUpload
                    || clRequestData.TransportType == TransType.QuickSynchronousUpload)
                {
                    baResult = System.Text.Encoding.GetEncoding("gbk").GetBytes(sContent);
                }
                else
                {
                    baResult = System.Text.Encoding.UTF8.GetBytes(sContent);
                }
                clRequestStream.Write(baResult, 0, baResult.Length);

                if (clRequestData.httpHead.HTTPContentType == "multipart/form-data")
                {
                    lDataHasSend += baBoundaryBytes.Length + baResult.Length;
                }
                else
                {
                    lDataHasSend += baResult.Length;
                }
                // One progress report is made per text part, after its bytes have been written.
                clCallback.ExecuteSendDelegate(clGuid, lDataHasSend, lDataTotal);
            }
            //file data
            if (clRequestData.UsingFile == true)
            {
                for (int i = 0; i < clRequestData.RequestDataFiles.Count; i++)
                {
                    try
                    {
                        // Each file is opened read-only and shared for reading. A file deleted or
                        // locked since GetContentLength measured it is reported here as
                        // LocalFileNotFound or FileIOError.
                        clFileStream = new FileStream(((RequestFile)clRequestData.RequestDataFiles[i]).FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    }
                    catch (FileNotFoundException)
                    {
                        clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.LocalFileNotFound, clRequestData);
                        return false;
                    }
                    catch (IOException)
                    {
                        clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.FileIOError, clRequestData);
                        return false;
                    }
                    if (clRequestData.httpHead.HTTPContentType == "multipart/form-data")
                    {
                        clRequestStream.Write(baBoundaryBytes, 0, baBoundaryBytes.Length);
                    }
                    // ContentInfo is written before the file data, using the same gbk-or-UTF-8
                    // rule. It is counted but not reported on its own; the next progress report
                    // includes it.
                    string sContent = ((RequestFile)clRequestData.RequestDataFiles[i]).ContentInfo;
                    byte[] baResult;
                    if (clRequestData.TransportType == TransType.AnonymouesUpload
                        || clRequestData.TransportType == TransType.PrintCommonUpload
                        || clRequestData.TransportType == TransType.PrintSynchronousUpload
                        || clRequestData.TransportType == TransType.QuickCommonUpload
                        || clRequestData.TransportType == TransType.QuickPrintUpload
                        || clRequestData.TransportType == TransType.QuickSynchronousUpload)
                    {
                        baResult = System.Text.Encoding.GetEncoding("gbk").GetBytes(sContent);
                    }
                    else
                    {
                        baResult = System.Text.Encoding.UTF8.GetBytes(sContent);
                    }
                    clRequestStream.Write(baResult, 0, baResult.Length);
                    if (clRequestData.httpHead.HTTPContentType == "multipart/form-data")
                    {
                        lDataHasSend += baBoundaryBytes.Length + baResult.Length;
                    }
                    else
                    {
                        lDataHasSend += baResult.Length;
                    }
                    // Copies the file in pieces of up to 102400 bytes until Read returns 0. A
                    // 250000-byte file goes out as 102400, 102400 and 45200 bytes, with a progress
                    // report after each piece.
                    while (true)
                    {
                        try
                        {
                            nReadSize = clFileStream.Read(baBuffer, 0, nBufferLength);
                        }
                        catch (IOException)
                        {
                            clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.FileIOError, clRequestData);
                            return false;
                        }
                        if (nReadSize <= 0)
                        {
                            break;
                        }
                        clRequestStream.Write(baBuffer, 0, nReadSize);
                        lDataHasSend += nReadSize;
                        clCallback.ExecuteSendDelegate(clGuid, lDataHasSend, lDataTotal);
                    }
                    // The stream is closed at the end of each file so clFileStream can hold the
                    // next one; the finally block closes it again if an error interrupts a file.
                    if (clFileStream != null)
                    {
                        clFileStream.Close();
                    }
                }
            }
            // The closing marker comes last and only in multipart mode. The report after it
            // carries the final total even when there were no parts at all.
            if (clRequestData.httpHead.HTTPContentType == "multipart/form-data")
            {
                clRequestStream.Write(baBoundaryBytesEnd, 0, baBoundaryBytesEnd.Length);
                lDataHasSend += baBoundaryBytesEnd.Length;
            }
            clCallback.ExecuteSendDelegate(clGuid, lDataHasSend, lDataTotal);
        }
        catch (WebException excp)
        {
            // WebExceptions raised while writing are mapped by their status, so an HTTP error
            // status becomes FileNotFound and anything else becomes WebException.
            DealWebExceptionStatus(excp.Status, clGuid, clRequestData, clCallback);
            return false;
        }
        catch (IOException)
        {
            // Local file errors were already caught around each open and read above, so an
            // IOException reaching this point comes from the request stream and is reported as
            // WebException.
            clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.WebException, clRequestData);
            return false;
        }
        catch (Exception)
        {
            // Any other exception is reported as UnknownError and ends the transfer, since the
            // false return makes Transport skip Response.
            clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.UnknownError, clRequestData);
            return false;
        }
            finally
            {
                // Closing is wrapped so that an exception while closing is swallowed and cannot
                // replace the result already decided above; early returns inside the try also pass
                // through here.
                try
                {
                    if (clFileStream != null)
                    {
                        clFileStream.Close();
                     }
                    if (clRequestStream != null)
                    {
                        clRequestStream.Close();
                    }
                }
                catch (Exception) { }
            }
            // Reached only when every part was written without one of the error returns above.
            return true;
        }

        /// <summary>
        /// 进行应答接收，并给协议栈返回接收到的数据。
        /// 应答数据被分成了ResponseDataArray和ResponseDataFile两种类型，用户可根据其进行存储。其中，可接受的最大的文件数据类型大小为2G。
        /// 在后续过程中，用户可记录下返回的错误码、成功数据数等信息。
        /// </summary>
        /// <param name="clGuid">非空Guid返回值，用于标识对象。ResponseDelegate返回给NetLink的Guid中将与该Guid一致。</param>
        /// <param name="clHttpWebRequest">进行请求的http对象</param>
        /// <param name="clRequestData">传入传输请求数据</param>
        /// <param name="clCallback">非空Callback对象实例，用于返回结果消息</param>
        private void Response(Guid clGuid, HttpWebRequest clHttpWebRequest, RequestData clRequestData, Callback clCallback)
        {
            // Waits for the reply, then stores the body either in a file or in ResponseDataArray,
            // reporting TransportOK first and receive progress after every read. Bytes are
            // gathered in a 1 MB buffer and flushed to the file or array only when the buffer is
            // full or the stream ends, which keeps file writes and array copies few. On success it
            // deletes upload temporaries and hands the ResponseData to ExecuteResponseDelegate;
            // every failure reports an error code and returns without calling it.
            int nBufferLength = 1024 * 1024; byte[] pBuffer = new byte[nBufferLength]; int nReadSize = 0;
            ResponseData clResponseData = new ResponseData();
            Int64 lDataHasSend = 0; Int64 lDataTotal;
            Stream clResponseStream = null;
            FileStream clResponseFileStream = null;

            try
            {
            // GetResponse blocks until the reply headers arrive. An HTTP error status makes it
            // throw WebException with ProtocolError, which the catch below reports as
            // FileNotFound. The reply is kept in the clHttpWebResponse field, which the finally
            // block closes.
            clHttpWebResponse = (HttpWebResponse)clHttpWebRequest.GetResponse();
            // Success is reported through the error delegate with the TransportOK code, before any
            // body byte is read.
            clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.TransportOK, clRequestData);

            clResponseData.httpHead.ContentEncoding = clHttpWebResponse.ContentEncoding;
            clResponseData.httpHead.CharacterSet = clHttpWebResponse.CharacterSet;

            clResponseData.UsingFile = clRequestData.ResponseUsingFile;
            clResponseData.Tag = clRequestData.Tag;
            clResponseData.TransportType = clRequestData.TransportType;
            lDataHasSend = 0;
            // ContentLength is -1 when the reply has no Content-Length header, and that -1 is then
            // passed as the total in every receive progress report.
            lDataTotal = clHttpWebResponse.ContentLength;
            try
            {
                // A ProtocolViolationException while getting the stream is reported as
                // WebException; the early return still runs the finally block, which closes the
                // reply.
                clResponseStream = clHttpWebResponse.GetResponseStream();
            }
            catch (ProtocolViolationException)
            {
                clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.WebException, clRequestData);
                return;
            }

            if (clResponseData.UsingFile)
            {
                // An empty ResponseFile sends the body to a temp file under the application data
                // folder, named after the Guid, so transfers with different Guids write to
                // different files.
                if (clRequestData.ResponseFile == "")
                {
                    clResponseData.ResponseDataFile = PhoebeGlobalUtil.GetAppDataPath() + "\\temp\\" + Convert.ToString(clGuid) + "_ResponseData.tmp";
                }
                else
                {
                    // An existing target is deleted and reused for UpdateDownload. For other types
                    // the loop tries name_1, name_2 and so on, always built from the original
                    // ResponseFile so suffixes do not pile up. For example, with report.pdf and
                    // report_1.pdf present, the body goes to report_2.pdf.
                    int i = 0; string sFileName = clRequestData.ResponseFile;
                    while (File.Exists(sFileName))
                    {
                        if (clRequestData.TransportType == TransType.UpdateDownload)
                        {
                            File.Delete(sFileName);
                        }
                        else
                        {
                            sFileName = Path.GetDirectoryName(clRequestData.ResponseFile) + "\\" + Path.GetFileNameWithoutExtension(clRequestData.ResponseFile) + "_" + Convert.ToString(++i) + Path.GetExtension(clRequestData.ResponseFile);
                        }
                    }
                    clResponseData.ResponseDataFile = sFileName;
                }
                try
                {
                    // CreateNew throws IOException if the chosen name appeared after the existence
                    // check, and that is reported as FileIOError. The file is opened with no
                    // sharing, so no other handle can open it while the download runs.
                    clResponseFileStream = new FileStream(clResponseData.ResponseDataFile, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                }
                catch (IOException)
                {
                    clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.FileIOError, clRequestData);
                    return;
                }
            }
            else
            {
                // In-memory mode starts with a 100 KB array that grows as data arrives and is cut
                // to the exact size at the end.
                clResponseData.ResponseDataArray = new byte[102400];
            }

            // nBufferedSize is how much of pBuffer is filled. lHaveCopyArrayLength is how many
            // bytes have already been placed in the array, which is also the offset for the next
            // copy.
            lDataHasSend = 0; nReadSize = 0; int nBufferedSize = 0; Int64 lHaveCopyArrayLength = 0;
            while (true)
            {
                // Each read asks only for the free space left in pBuffer, and the stream may
                // return fewer bytes, so several reads can be needed to fill it. For example, a
                // read of 600000 bytes leaves room for at most 448576 more before the 1048576-byte
                // buffer is full.
                nReadSize = clResponseStream.Read(pBuffer, nBufferedSize, nBufferLength - nBufferedSize);
                nBufferedSize += nReadSize;
                // A flush happens when the buffer is full or when a read returns 0, which marks
                // the end of the body. At the end, the last partial buffer is written, and it may
                // be empty.
                if (nBufferedSize == nBufferLength || nReadSize == 0)
                {
                    if (clResponseFileStream != null)
                    {
                        try
                        {
                            clResponseFileStream.Write(pBuffer, 0, nBufferedSize);
                        }
                        catch (IOException)
                        {
                            clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.FileIOError, clRequestData);
                            return;
                        }
                    }
                    else
                    {
                        // When the array is too small it grows by 500 KB, or to exactly the needed
                        // size if 500 KB is still not enough. The 102400-byte array receiving a
                        // first full flush of 1048576 bytes needs more than 102400 + 512000 =
                        // 614400, so it grows to 1048576. A following 300000-byte flush needs
                        // 1348576 and gets 1048576 + 512000 = 1560576.
                        if (clResponseData.ResponseDataArray.Length >= lHaveCopyArrayLength + nBufferedSize)
                        {
                            Array.Copy(pBuffer, 0, clResponseData.ResponseDataArray, lHaveCopyArrayLength, nBufferedSize);
                        }
                        else
                        {
                            Int64 lNewLength = clResponseData.ResponseDataArray.Length + 500 * 1024;
                            if (lHaveCopyArrayLength + nBufferedSize > lNewLength)
                            {
                                lNewLength = lHaveCopyArrayLength + nBufferedSize;
                            }
                            byte[] baNewArray = new byte[lNewLength];
                            Array.Copy(clResponseData.ResponseDataArray, 0, baNewArray, 0, clResponseData.ResponseDataArray.Length);
                            clResponseData.ResponseDataArray = baNewArray;
                            Array.Copy(pBuffer, 0, clResponseData.ResponseDataArray, lHaveCopyArrayLength, nBufferedSize);
                        }
                    }
                    // The copy offset advances in file mode too, but only the array branch reads
                    // it.
                    lHaveCopyArrayLength += nBufferedSize;
                    nBufferedSize = 0;
                }

                // The end check comes after the flush, so the final partial buffer is stored
                // before the loop exits.
                if (nReadSize == 0)
                {
                    break;
                }

                // The running total counts received bytes and is reported after every non-empty
                // read, independent of when flushes happen.
                lDataHasSend += nReadSize;
                clCallback.ExecuteRevDelegate(clGuid, lDataHasSend, lDataTotal);
            }

            // ResponseDataArray is non-null only in memory mode. It is cut down to exactly the
            // received byte count, which drops the unused tail left by the last growth step.
            if (clResponseData.ResponseDataArray != null)
            {
                byte[] baTemp = new byte[lDataHasSend];
                Array.Copy(clResponseData.ResponseDataArray, 0, baTemp, 0, lDataHasSend);
                clResponseData.ResponseDataArray = baTemp;
            }
            }
            catch (WebException excp)
            {
                // HTTP error statuses arrive here as ProtocolError and become FileNotFound;
                // connection-level statuses become WebException.
                DealWebExceptionStatus(excp.Status, clGuid, clRequestData, clCallback);
                return;
            }
            catch (IOException)
            {
                // An IOException, whether from reading the reply stream or from writing the target
                // file, is reported as WebException here. The file write inside the loop has its
                // own FileIOError handler.
                clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.WebException, clRequestData);
                return;
            }
            catch (Exception excp)
            {
                // Any other exception is reported as UnknownError, and its message is also written
                // to the trace log.
                clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.UnknownError, clRequestData);
                PhoebeGlobalTrace.WriteMsgLog("In Response" + excp.Message,true);
                return;
            }
            finally
            {
                // Runs on every return above, including the early ones inside the try, and closes
                // the file, the reply stream and the reply; errors while closing are swallowed.
                try
                {
                    if (clResponseFileStream != null)
                    {
                        clResponseFileStream.Close();
                    }
                    if (clResponseStream != null)
                    {
                        clResponseStream.Close();
                    }
                    if (clHttpWebResponse != null)
                    {
                        clHttpWebResponse.Close();
                    }
                }
                catch (Exception) { }
            }
            // For the six upload types, request files whose path contains this transfer's Guid are
            // deleted after a successful reply, as temporaries made for this request. Files
            // without the Guid in their path are left alone, and delete errors are ignored. This
            // runs only on the success path because every catch returns first.
            if (clResponseData.TransportType == TransType.AnonymouesUpload
                    || clResponseData.TransportType == TransType.PrintCommonUpload
                    || clResponseData.TransportType == TransType.PrintSynchronousUpload
                    || clResponseData.TransportType == TransType.QuickCommonUpload
                    || clResponseData.TransportType == TransType.QuickPrintUpload
                    || clResponseData.TransportType == TransType.QuickSynchronousUpload)
            {
                for (int i = 0; i < clRequestData.RequestDataFiles.Count; i++)
                {
                    try
                    {
                        if ((((RequestFile)clRequestData.RequestDataFiles[i]).FileName.IndexOf(clGuid.ToString()) != -1))
                        {
                            File.Delete(((RequestFile)clRequestData.RequestDataFiles[i]).FileName);
                        }
                    }
                    catch (Exception) { }
                }
            }
            // The ResponseData reaches the callback only on success; error paths have already
            // reported through ExecuteErrorDelegate instead.
            clCallback.ExecuteResponseDelegate(clGuid, clResponseData);
        }
        /// <summary>
        /// 处理套接字异常（SocketError）
        /// </summary>
        /// <param name="socketError">SocketException异常产生时返回的错误状态</param>
        /// <param name="clGuid">非空Guid返回值，用于标识对象。错误码会在 ResponseDelegate 中为 NetLink 返回</param>
        /// <param name="clRequestData">用于终端调用asynchronize函数或transport函数时，保存请求的数据及状态。</param>
        /// <param name="clCallback">非空的Callback对象实例，用于回调协议栈状态</param>
        private void DealSocketError(SocketError socketError, Guid clGuid, RequestData clRequestData, Callback clCallback)
        {
            // Reset, abort and timeout all map to WebException, and the connect timeout in
            // TransportBySocksProxy relies on this by passing TimedOut. Every other socket error
            // is reported as UnknownError.
            if (socketError == SocketError.ConnectionReset) 
            {
                clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.WebException, clRequestData);
            }
            else if (socketError == SocketError.ConnectionAborted)
            {
                clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.WebException, clRequestData);
            }
            else if (socketError == SocketError.TimedOut)
            {
                clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.WebException, clRequestData);
            }
            else
            {
                clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.UnknownError, clRequestData);
            }
        }

        /// <summary>
        /// 清除所有chunked分块编码长度信息，同时对数组进信息提取（不包含末尾长度信息）
        /// </summary>
        /// <param name="baChunkedData">待解密数组</param>
        /// <returns>解密后的数组</returns>
        private byte[] ClearAllLengthInfo(byte[] baChunkedData)
        {
            // Removes HTTP chunked transfer framing from a complete body. Latin1 maps each byte to
            // exactly one char, so string indices equal byte offsets and the data can be copied
            // straight from the byte array. The output buffer is as long as the input, which is
            // enough because decoding only removes bytes, and it is trimmed to the decoded length
            // at the end.
            int nFindPos = 0; int nChunkedDataLength = 0;
            byte[] baNewResponseDataArray = new byte[baChunkedData.Length];
            String sChunkedData = System.Text.Encoding.Latin1.GetString(baChunkedData);
            int i = 0; int j = 0;
            // Each chunk is a hex size, CRLF, that many data bytes, and CRLF; the loop stops at a
            // chunk that starts with "0\r\n" or at the end of the data. For example, 5 CRLF hello
            // CRLF 3 CRLF abc CRLF 0 CRLF CRLF gives size 5 with data copied from offset 3, and i
            // becomes 0 + 1 + 2 + 5 + 2 = 10. Next comes size 3 with data from offset 13, and i
            // becomes 18, where the 0 chunk stops the loop; the result is the 8 bytes helloabc.
            while (i < sChunkedData.Length)
            {
                if (sChunkedData[i] == '0' && sChunkedData[i + 1] == '\r' && sChunkedData[i + 2] == '\n') { break; }
                nFindPos = sChunkedData.Substring(i).IndexOf('\r');
                // AllowHexSpecifier parses the size as hex without a 0x prefix, so "1A" means 26
                // bytes.
                nChunkedDataLength = int.Parse(sChunkedData.Substring(i, nFindPos), System.Globalization.NumberStyles.AllowHexSpecifier);
                Array.Copy(baChunkedData, i + nFindPos + 2, baNewResponseDataArray, j, nChunkedDataLength);
                i += nFindPos + 2 + nChunkedDataLength + 2;
                j += nChunkedDataLength;
            }
            // j holds the number of data bytes copied, so only that prefix of the work buffer is
            // returned.
            byte[] baResult = new byte[j];
            Array.Copy(baNewResponseDataArray, 0, baResult, 0, j);
            return baResult;
        }

        /// <summary>
        /// 结束异步请求Client/Proxy连接
        /// </summary>
        /// <param name="asyncresult">异步状态</param>
        private void EndConnectCallback(IAsyncResult asyncresult)
        {
            // Follows the same pattern as EndGetRequestStreamCallback, for the socks connect. The
            // flag becomes 1 only when EndConnect returns, and the event is set in finally so the
            // waiting thread always wakes.
            try
            {
                IsConnectionSuccessful = 0;
                m_cSocksProxy.EndConnect(asyncresult);
                IsConnectionSuccessful = 1;
            }
            catch (Exception)
            {
                IsConnectionSuccessful = 0; ;
            }
            finally
            {
                TimeoutObject.Set();
            }
        }

        /// <summary>
        /// 整个传输过程，由于socks4,socks4a和socks5等代理在进行http协议时不便于使用.net中的网络传输方式，故采用socket传输方式
        /// </summary>
        /// <param name="clGuid">非空Guid返回值，用于标识对象。</param>
        /// <param name="clRequestData">传入传输请求数据</param>
        /// <param name="clCallback">非空Callback对象实例，用于返回结果消息</param>
        protected void TransportBySocksProxy(Guid clGuid, RequestData clRequestData, Callback clCallback)
        {
            //url处理
            Uri clUri = null;
            // Connects through the SOCKS socket with a 15-second limit, builds the request header
            // with FormatRequestHeader, and then sends either a POST body through
            // PostRequestBySocksProxy or only the header. It then reads the reply with
            // ResponseBySocksProxy. The socket is closed on each connect failure and on a failed
            // header send. TransportOK is reported when the connection succeeds, and again by
            // ResponseBySocksProxy when reply headers arrive.
            if (clRequestData.httpHead.HTTPHost.StartsWith("http://"))
            {
                clUri = new Uri(clRequestData.httpHead.HTTPHost);
            }
            else
            {
                clUri = new Uri("http://" + clRequestData.httpHead.HTTPHost);
            }
            // These timeouts apply to the blocking Send and Receive calls used for the rest of the
            // transfer; a server that stalls makes Receive throw a SocketException with TimedOut.
            m_cSocksProxy.SendTimeout = 15 * 1000;      //15异步发送超时
            m_cSocksProxy.ReceiveTimeout = 15 * 1000;   //15异步接收超时
            //connect
            try
            {
                // Cleared before BeginConnect, so a signal left by an earlier transfer cannot end
                // this wait early.
                TimeoutObject.Reset();
                IsConnectionSuccessful = 0;
                try
                {
                    // BeginConnect is given the target host and port, and ProxySocket reaches them
                    // through the proxy endpoint set in SetProxy. An exception thrown right away,
                    // before any callback, is reported as WebException.
                    m_cSocksProxy.BeginConnect(clUri.Host, clUri.Port, new AsyncCallback(EndConnectCallback), null);
                }
                catch (Exception)
                {
                    clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.WebException, clRequestData);
                    if (m_cSocksProxy != null) { m_cSocksProxy.Close(); }
                    return;
                }
                // Makes the same decision as PostRequest. A signal with the flag at 0 means the
                // connect failed. No signal within 15000 ms is a timeout, which DealSocketError
                // turns into WebException.
                if (TimeoutObject.WaitOne(15000, false))
                {
                    if (IsConnectionSuccessful == 0)
                    {
                        clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.WebException, clRequestData);
                        if (m_cSocksProxy != null) { m_cSocksProxy.Close(); }
                        return;
                    }
                    else
                    {
                        clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.TransportOK, clRequestData);
                    }
                }
                else
                {
                    DealSocketError(SocketError.TimedOut, clGuid, clRequestData, clCallback);
                    if (m_cSocksProxy != null) { m_cSocksProxy.Close(); }
                    return;
                }
            }
            catch (SocketException excp)
            {
                // SocketExceptions from the connect steps are mapped by their error code, and the
                // socket is closed before returning.
                DealSocketError(excp.SocketErrorCode, clGuid, clRequestData, clCallback);
                if (m_cSocksProxy != null) { m_cSocksProxy.Close(); }
                return;
            }
            catch (Exception)
            {
                clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.UnknownError, clRequestData);
                if (m_cSocksProxy != null) { m_cSocksProxy.Close(); }
                return;
            }
            //send
            string strHttpHeader = FormatRequestHeader(clRequestData);
            // POST bodies go through PostRequestBySocksProxy, which adds Content-Type,
            // Content-Length and the end of the header; the reply is read only when it returns
            // true.
            if (clRequestData.httpHead.HTTPMethod == "POST")
            {
                if (PostRequestBySocksProxy(clGuid, clRequestData, clCallback, strHttpHeader) == false)
                {
                    return;
                }
                ResponseBySocksProxy(clGuid, clRequestData, clCallback);
            }
            else 
            {
                // For other methods the header is finished here. Connection: Close asks the server
                // to close the connection after replying, which ResponseBySocksProxy needs because
                // its receive loop ends only when Receive returns 0. The empty line ends the
                // header block.
                strHttpHeader = strHttpHeader + "Connection: Close\r\n\r\n";
                try
                {
                    // The whole header goes out in one Send call, encoded as ASCII.
                    m_cSocksProxy.Send(Encoding.ASCII.GetBytes(strHttpHeader));
                }
                catch (SocketException excp)
                {
                    DealSocketError(excp.SocketErrorCode, clGuid, clRequestData, clCallback);
                    if (m_cSocksProxy != null) { m_cSocksProxy.Close(); }
                    return;
                }
                catch (Exception)
                {
                    // An exception inside the error report is swallowed, so this path returns
                    // after trying to report and close.
                    try
                    {
                        clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.UnknownError, clRequestData);
                        if (m_cSocksProxy != null) { m_cSocksProxy.Close(); }
                    }
                    catch { }
                    return;
                }
                ResponseBySocksProxy(clGuid, clRequestData, clCallback);
            }
        }

        /// <summary>
        /// 当采用socks代理进行post传输时，此时需重构http的post请求
        /// </summary>
        /// <param name="clGuid">非空Guid返回值，用于标识对象。</param>
        /// <param name="clRequestData">待解析的请求数据</param>
        /// <param name="clCallback">非空的Callback对象实例，用于回调协议栈状态</param>
        /// <param name="strHttpHeader">http请求头</param>
        /// <returns>post请求是否正常进行</returns>
        private bool PostRequestBySocksProxy(Guid clGuid, RequestData clRequestData, Callback clCallback, string strHttpHeader)
        {
            // Completes the header that FormatRequestHeader started and sends it. It then writes
            // the body in the same order, with the same counting, as PostRequest, but straight to
            // the socket with blocking Send calls. It returns false after reporting any error, and
            // Transport then skips the reply. It closes file streams only, never the socket.
            long lDataHasSend = 0; long lDataTotal = 0; int nBufferLength = 102400; byte[] baBuffer = new byte[nBufferLength];
            int nReadSize = 0; byte[] baBoundaryBytes = null; byte[] baBoundaryBytesEnd = null;
            long lSizeOfStreamName = 0;
            try
            {
                // A missing or unreadable file is caught here, before the header or any body byte
                // is sent.
                lSizeOfStreamName = GetContentLength(ref strHttpHeader, ref clRequestData, ref baBoundaryBytes, ref baBoundaryBytesEnd);
            }
            catch (FileNotFoundException)
            {
                clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.LocalFileNotFound, clRequestData);
                return false;
            }
            catch (IOException)
            {
                clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.FileIOError, clRequestData);
                return false;
            }
            //send header
            FileStream clFileStream = null;
            // Content-Length takes the computed total and Connection: Close makes the server end
            // the connection after its reply; the blank line ends the header. For the 1172-byte
            // multipart example, the header gains Content-Length: 1172.
            strHttpHeader = strHttpHeader + "Content-Length: " + lSizeOfStreamName + "\r\n";
            strHttpHeader = strHttpHeader + "Connection: Close\r\n\r\n";
            lDataHasSend = 0;
            lDataTotal = lSizeOfStreamName;
            try
            {
                // The header goes out in one Send as ASCII, followed by each text part with its
                // separator in multipart mode.
                m_cSocksProxy.Send(Encoding.ASCII.GetBytes(strHttpHeader));
                //  text data
                for (int i = 0; i < clRequestData.RequestDataTexts.Count; i++)
                {
                    if (clRequestData.httpHead.HTTPContentType == "multipart/form-data")
                    {
                        m_cSocksProxy.Send(baBoundaryBytes);
                    }
                    string sContent = (string)(clRequestData.RequestDataTexts[i]);
                    byte[] baResult;
                    if (clRequestData.TransportType == TransType.AnonymouesUpload
                        || clRequestData.TransportType == TransType.PrintCommonUpload
                        || clRequestData.TransportType == TransType.PrintSynchronousUpload
                        || clRequestData.TransportType == TransType.QuickCommonUpload
                        || clRequestData.TransportType == TransType.QuickPrintUpload
                        || clRequestData.TransportType == TransType.QuickSynchronousUpload)
                    {
                        baResult = System.Text.Encoding.GetEncoding("gbk").GetBytes(sContent);
                    }
                    else
                    {
                        baResult = System.Text.Encoding.UTF8.GetBytes(sContent);
                    }
                    m_cSocksProxy.Send(baResult);

                    if (clRequestData.httpHead.HTTPContentType == "multipart/form-data")
                    {
                        lDataHasSend += baBoundaryBytes.Length + baResult.Length;
                    }
                    else
                    {
                        lDataHasSend += baResult.Length;
                    }
                    // One progress report is made per text part, after its bytes have been sent.
                    clCallback.ExecuteSendDelegate(clGuid, lDataHasSend, lDataTotal);
                }
                //file data
                if (clRequestData.UsingFile == true)
                {
                    for (int i = 0; i < clRequestData.RequestDataFiles.Count; i++)
                    {
                        try
                        {
                            // A file that vanished or became locked after it was measured is
                            // reported as LocalFileNotFound or FileIOError.
                            clFileStream = new FileStream(((RequestFile)clRequestData.RequestDataFiles[i]).FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                        }
                        catch (FileNotFoundException)
                        {
                            clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.LocalFileNotFound, clRequestData);
                            return false;
                        }
                        catch (IOException)
                        {
                            clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.FileIOError, clRequestData);
                            return false;
                        }
                        if (clRequestData.httpHead.HTTPContentType == "multipart/form-data")
                        {
                            m_cSocksProxy.Send(baBoundaryBytes);
                        }
                        // ContentInfo precedes the file data and is counted but not reported on
                        // its own; the next chunk report includes it.
                        string sContent = ((RequestFile)clRequestData.RequestDataFiles[i]).ContentInfo;
                        byte[] baResult;
                        if (clRequestData.TransportType == TransType.AnonymouesUpload
                            || clRequestData.TransportType == TransType.PrintCommonUpload
                            || clRequestData.TransportType == TransType.PrintSynchronousUpload
                            || clRequestData.TransportType == TransType.QuickCommonUpload
                            || clRequestData.TransportType == TransType.QuickPrintUpload
                            || clRequestData.TransportType == TransType.QuickSynchronousUpload)
                        {
                            baResult = System.Text.Encoding.GetEncoding("gbk").GetBytes(sContent);
                        }
                        else
                        {
                            baResult = System.Text.Encoding.UTF8.GetBytes(sContent);
                        }
                        m_cSocksProxy.Send(baResult);
                        if (clRequestData.httpHead.HTTPContentType == "multipart/form-data")
                        {
                            lDataHasSend += baBoundaryBytes.Length + baResult.Length;
                        }
                        else
                        {
                            lDataHasSend += baResult.Length;
                        }
                        // Sends the file in pieces of up to 102400 bytes, passing nReadSize so
                        // only the filled part of the buffer goes out, with a progress report
                        // after each piece.
                        while (true)
                        {
                            try
                            {
                                nReadSize = clFileStream.Read(baBuffer, 0, nBufferLength);
                            }
                            catch (IOException)
                            {
                                clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.FileIOError, clRequestData);
                                return false;
                            }
                            if (nReadSize <= 0)
                            {
                                break;
                            }
                            m_cSocksProxy.Send(baBuffer, nReadSize, SocketFlags.None);
                            lDataHasSend += nReadSize;
                            clCallback.ExecuteSendDelegate(clGuid, lDataHasSend, lDataTotal);
                        }
                        if (clFileStream != null)
                        {
                            clFileStream.Close();
                        }
                    }
                }
                // The closing marker is sent last, only in multipart mode, and the final report
                // carries the full total.
                if (clRequestData.httpHead.HTTPContentType == "multipart/form-data")
                {
                    m_cSocksProxy.Send(baBoundaryBytesEnd);
                    lDataHasSend += baBoundaryBytesEnd.Length;
                }
                clCallback.ExecuteSendDelegate(clGuid, lDataHasSend, lDataTotal);
            }
            catch (SocketException excp)
            {
                // SocketExceptions during sending go through DealSocketError, and anything else
                // becomes UnknownError; the socket stays open in both cases.
                DealSocketError(excp.SocketErrorCode, clGuid, clRequestData, clCallback);
                return false;
            }
            catch (Exception)
            {
                clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.UnknownError, clRequestData);
                return false;
            }
            finally
            {
                // Only the file stream is closed here; on success the socket stays open for
                // ResponseBySocksProxy to read the reply.
                try
                {
                    if (clFileStream != null)
                    {
                        clFileStream.Close();
                    }
                }
                catch { } 
            }
            return true;
        }

        /// <summary>
        /// 正在获得应答信息
        /// 由于使用ProxySocket来进行socks代理传输，和HttpWebRequest/HttpWebResponse传输所获得的response数据不一样，因此，需要修改该函数
        /// </summary>
        /// <param name="clGuid">非空Guid返回值，用于标识对象。</param>
        /// <param name="clRequestData">传入传输请求数据</param>
        /// <param name="clCallback">非空Callback对象实例，用于返回结果消息</param>
        ///<remarks>
        /// 应答数据被分成了ResponseDataArray和ResponseDataFile两种类型，用户可根据其进行存储。
        /// 在后续过程中，用户可记录下返回的错误码、成功数据数等信息。特殊错误信息可用 ResponseStatusLine 记录传输的HTTP响应行信息；
        /// 对于httphead信息，Protocol会向下传递到NetLink中，如果在抛出NetLinkException异常时，则可用 ResponseHTTPHead 记录HTTP头信息
        /// </remarks>
        private void ResponseBySocksProxy(Guid clGuid, RequestData clRequestData, Callback clCallback)
        {
            // Reads the raw reply from the socket. It first gathers enough bytes to hold the whole
            // header, then checks the status and extracts the body start, Content-Length,
            // encodings and charset. It then streams the body into a file or an array until the
            // server closes the connection. A chunked body is decoded after the whole reply has
            // arrived, and Content-Encoding is only recorded, not applied. The socket is closed in
            // finally after every outcome.
            int nBufferLength = 1024 * 1024; byte[] baBuffer = new byte[nBufferLength]; int nReadSize = 0;
            ResponseData clResponseData = new ResponseData();
            clResponseData.UsingFile = clRequestData.ResponseUsingFile;
            clResponseData.Tag = clRequestData.Tag;

            long lDataHasSend = 0; long lTotalSend = 0; 
            FileStream clResponseFileStream = null;
            //receive
            byte[] baHttpHead = new byte[1024]; int nSocketReceived = 0;
            try
            {
                // The first Receive may return anything up to 1024 bytes, and the loop below keeps
                // reading until the CRLF CRLF that ends the header appears. If the server closes
                // first, the loop stops with whatever arrived. If nothing arrived at all, the
                // buffer holds only zero bytes and GetServerState returns 2.
                nSocketReceived = m_cSocksProxy.Receive(baHttpHead);
                //应答头可能超过1024字节或分多次到达，接收到"\r\n\r\n"为止
                while (Encoding.ASCII.GetString(baHttpHead, 0, nSocketReceived).IndexOf("\r\n\r\n") == -1)
                {
                    // Each pass grows the buffer by exactly 1024 bytes and receives into the new
                    // space. A 1500-byte header arriving as 1024 bytes and then the rest makes the
                    // buffer 2048 long after one pass. Bytes after the header end may already be
                    // in the buffer; they are used later through lStartPos.
                    Array.Resize(ref baHttpHead, nSocketReceived + 1024);
                    int nHeadReceived = m_cSocksProxy.Receive(baHttpHead, nSocketReceived, 1024, SocketFlags.None);
                    if (nHeadReceived == 0) { break; }
                    nSocketReceived += nHeadReceived;
                }
                // TransportOK is reported as soon as header bytes have arrived, before the status
                // is checked.
                clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.TransportOK, clRequestData);
                //pData--检查接收到的信息是否正常
                int nServerState = GetServerState(baHttpHead);
                // A 404 status gives FileNotFound and any other non-200 status gives WebException;
                // the early return still runs the finally block, which closes the socket.
                if (nServerState == 1)
                {
                    clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.FileNotFound, clRequestData);
                    return;
                }
                else if (nServerState == 2)
                {
                    clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.WebException, clRequestData);
                    return;
                }
                Int64 lStartPos = 0; string sContentEncoding = null; string sTransferEncoding = null; string sCharacterSet = null;
                // lTotalSend receives the Content-Length value, or 0 when the header has none, and
                // is used only as the progress total.
                GetStartPosAndFileSizeAndContentEncoding(baHttpHead, out lStartPos, out lTotalSend, out sContentEncoding, out sTransferEncoding, out sCharacterSet);
                clResponseData.httpHead.ContentEncoding = sContentEncoding;
                clResponseData.httpHead.CharacterSet = sCharacterSet;

                clResponseData.UsingFile = clRequestData.ResponseUsingFile;
                clResponseData.Tag = clRequestData.Tag;
                clResponseData.TransportType = clRequestData.TransportType;
                
                // The file name is chosen with the same rules as in Response: a Guid-named temp
                // file when ResponseFile is empty, otherwise delete-and-reuse for UpdateDownload,
                // or numbered suffixes for other types.
                if (clResponseData.UsingFile)
                {
                    if (clRequestData.ResponseFile == "")
                    {
                        clResponseData.ResponseDataFile = PhoebeGlobalUtil.GetAppDataPath() + "\\temp\\" + Convert.ToString(clGuid) + "_ResponseData.tmp";
                    }
                    else
                    {
                        int i = 0; string sFileName = clRequestData.ResponseFile;
                        while (File.Exists(sFileName))
                        {
                            if (clRequestData.TransportType == TransType.UpdateDownload)
                            {
                                File.Delete(sFileName);
                            }
                            else
                            {
                                sFileName = Path.GetDirectoryName(clRequestData.ResponseFile) + "\\" + Path.GetFileNameWithoutExtension(clRequestData.ResponseFile) + "_" + Convert.ToString(++i) + Path.GetExtension(clRequestData.ResponseFile);
                            }
                        }
                        clResponseData.ResponseDataFile = sFileName;
                    }
                    try
                    {
                        clResponseFileStream = new FileStream(clResponseData.ResponseDataFile, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    }
                    catch (IOException)
                    {
                        clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.FileIOError, clRequestData);
                        return;
                    }

                    try
                    {
                        // Body bytes that arrived together with the header are written first. If
                        // 1100 bytes were received and the header ends at offset 300, the
                        // remaining 800 bytes are written before the loop reads more.
                        clResponseFileStream.Write(baHttpHead, (int)lStartPos, (int)(nSocketReceived - lStartPos));
                    }
                    catch (IOException)
                    {
                        clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.FileIOError, clRequestData);
                        return;
                    }
                }
                else
                {
                    clResponseData.ResponseDataArray = new byte[102400];
                    // In memory mode the same leading body bytes are copied to the start of the
                    // 100 KB array.
                    Array.Copy(baHttpHead, (int)lStartPos, clResponseData.ResponseDataArray, 0, (int)(nSocketReceived - lStartPos));
                }

                // The progress count and the array offset both start at the body bytes already
                // stored, so later copies continue after them; nReadSize now tracks how much of
                // baBuffer is filled.
                lDataHasSend += (int)(nSocketReceived - lStartPos); nReadSize = 0; Int64 lHaveCopyArrayLength = lDataHasSend;
                do
                {
                    // Receive fills the free part of the 1 MB buffer. A return of 0 means the
                    // server closed the connection, and that alone ends the body, since
                    // Content-Length is not used to stop reading.
                    nSocketReceived = m_cSocksProxy.Receive(baBuffer, nReadSize, nBufferLength - nReadSize, SocketFlags.None);
                    nReadSize += nSocketReceived;
                    // A flush happens when the buffer is full or the connection closed. The growth
                    // rule matches Response: add 500 KB, or grow to exactly the needed size when
                    // that is larger.
                    if (nReadSize == nBufferLength || nSocketReceived == 0)
                    {
                        if (clResponseFileStream != null)
                        {
                            try
                            {
                                clResponseFileStream.Write(baBuffer, 0, nReadSize);
                            }
                            catch (IOException)
                            {
                                clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.FileIOError, clRequestData);
                                return;
                            }
                        }
                        else
                        {
                            if (clResponseData.ResponseDataArray.Length >= lHaveCopyArrayLength + nReadSize)
                            {
                                Array.Copy(baBuffer, 0, clResponseData.ResponseDataArray, lHaveCopyArrayLength, nReadSize);
                            }
                            else
                            {
                                Int64 lNewLength = clResponseData.ResponseDataArray.Length + 500 * 1024;
                                if (lHaveCopyArrayLength + nReadSize > lNewLength)
                                {
                                    lNewLength = lHaveCopyArrayLength + nReadSize;
                                }
                                byte[] baNewArray = new byte[lNewLength];
                                Array.Copy(clResponseData.ResponseDataArray, 0, baNewArray, 0, clResponseData.ResponseDataArray.Length);
                                clResponseData.ResponseDataArray = baNewArray;
                                Array.Copy(baBuffer, 0, clResponseData.ResponseDataArray, lHaveCopyArrayLength, nReadSize);
                            }
                        }
                        lHaveCopyArrayLength += nReadSize;
                        nReadSize = 0;
                    }

                    // The running total is reported after every Receive, including the final one
                    // that returns 0.
                    lDataHasSend += nSocketReceived;
                    clCallback.ExecuteRevDelegate(clGuid, lDataHasSend, lTotalSend);
                } while (nSocketReceived != 0);

                // In memory mode the array is cut to the received byte count before any chunked
                // decoding.
                if (clResponseData.ResponseDataArray != null)
                {
                    byte[] baTemp = new byte[lDataHasSend];
                    Array.Copy(clResponseData.ResponseDataArray, 0, baTemp, 0, lDataHasSend);
                    clResponseData.ResponseDataArray = baTemp;
                    // The value is compared exactly, including case, as copied from the header
                    // bytes.
                    if (sTransferEncoding == "chunked")
                    {
                        clResponseData.ResponseDataArray = ClearAllLengthInfo(clResponseData.ResponseDataArray);
                    }
                }
                else if (sTransferEncoding == "chunked")
                {
                    // In file mode the stream is closed first so the file can be read whole,
                    // decoded in memory and written back. The finally block closes it again, which
                    // does nothing on an already closed FileStream.
                    clResponseFileStream.Close();
                    File.WriteAllBytes(clResponseData.ResponseDataFile, ClearAllLengthInfo(File.ReadAllBytes(clResponseData.ResponseDataFile)));
                }
            }
            catch (SocketException excp)
            {
                // SocketExceptions, including a Receive timeout, are mapped by their error code;
                // any other exception, such as a Content-Length value that fails to parse, becomes
                // UnknownError.
                DealSocketError(excp.SocketErrorCode, clGuid, clRequestData, clCallback);
                return;
            }
            catch (Exception)
            {
                clCallback.ExecuteErrorDelegate(clGuid, ErrorCode.UnknownError, clRequestData);
                return;
            }
            finally
            {
                // The file stream and the socket are closed after every outcome, including the
                // early status returns above.
                try
                {
                    if (clResponseFileStream != null)
                    {
                        clResponseFileStream.Close();
                    }
                    if (m_cSocksProxy != null)
                    {
                        m_cSocksProxy.Close();
                    }
                }
                catch (Exception) { }
            }
            // Upload temporaries whose path contains this Guid are deleted only after a successful
            // reply, as in Response.
            if (clResponseData.TransportType == TransType.AnonymouesUpload
                    || clResponseData.TransportType == TransType.PrintCommonUpload
                    || clResponseData.TransportType == TransType.PrintSynchronousUpload
                    || clResponseData.TransportType == TransType.QuickCommonUpload
                    || clResponseData.TransportType == TransType.QuickPrintUpload
                    || clResponseData.TransportType == TransType.QuickSynchronousUpload)
            {
                for (int i = 0; i < clRequestData.RequestDataFiles.Count; i++)
                {
                    try
                    {
                        if ((((RequestFile)clRequestData.RequestDataFiles[i]).FileName.IndexOf(clGuid.ToString()) != -1))
                        {
                            File.Delete(((RequestFile)clRequestData.RequestDataFiles[i]).FileName);
                        }
                    }
                    catch (Exception) { }
                }
            }
            // The ResponseData reaches the callback only when no error path returned first.
            clCallback.ExecuteResponseDelegate(clGuid, clResponseData);
        }

        /// <summary>
        /// 格式化请求头
        /// </summary>
        /// <param name="clRequestData">待解析的请求数据</param>
        /// <returns>格式化后的请求头</returns>
        protected string FormatRequestHeader(RequestData clRequestData)
        {
            // Builds the start of the request header for the socks path: the request line, Host
            // with its port, Authorization, Source and Accept. Each line ends in CRLF, but the
            // blank line is left out so callers can append more fields. For example, method GET
            // and the host value h/api?x=1 give "GET /api?x=1 HTTP/1.1" and "HOST: h:80".
            StringBuilder strRequestHeader = new StringBuilder(); Uri clUri = null;
            if (clRequestData.httpHead.HTTPHost.StartsWith("http://")) 
            {
                clUri = new Uri(clRequestData.httpHead.HTTPHost);
            }
            else
            {
                clUri = new Uri("http://" + clRequestData.httpHead.HTTPHost);
            }
            strRequestHeader.Append(clRequestData.httpHead.HTTPMethod + " " + clUri.PathAndQuery + " HTTP/1.1\r\n");
            strRequestHeader.Append("HOST: " + clUri.Host + ":" + clUri.Port + "\r\n");
            // The Authorization line is written even when no value was given; concatenating a null
            // value yields an empty field value.
            strRequestHeader.Append("Authorization: " + clRequestData.httpHead.HTTPAuthorization + "\r\n");
            strRequestHeader.Append("Source: " + m_sSource + "\r\n");
            strRequestHeader.Append("Accept: */*\r\n");
            return strRequestHeader.ToString();
        }
        
        /// <summary>
        /// 判断获得的http应答报文中的状态，包括正常返回，失败，以及未正常进行http报文协议等返回的状态
        /// </summary>
        /// <param name="pData">应答的数据</param>
        /// <returns>报文返回状态：0-正常返回，1-文件未找到，2-其它web错误</returns>
        protected int GetServerState(byte[] pData)
        {
            // Reads the three status digits at bytes 9 to 11, right after the nine characters
            // "HTTP/1.1 " of the status line. So "HTTP/1.1 200 OK" gives 0, "HTTP/1.1 404 Not
            // Found" gives 1, and any other code, including other 2xx codes and redirects, gives
            // 2. The header buffer is at least 1024 bytes long, so these indexes always exist.
            if (pData[9] == '2' && pData[10] == '0' && pData[11] == '0')
            {
                return 0;
            }
            else if (pData[9] == '4' && pData[10] == '0' && pData[11] == '4')
            {
                return 1;
            }
            return 2;
        }

        /// <summary>
        /// 从该http应答数据中提取出文件数据区开始位置以及该数据的大小和编码格式
        /// </summary>
        /// <param name="pData">待提取文件区位置和文件大小及编码格式的数组</param>
        /// <param name="offset">返回文件数据区的开始位置</param>
        /// <param name="fileSize">返回文件数据区的大小</param>
        /// <param name="contentEncoding">返回文件的内容编码格式</param>
        /// <param name="transferEncoding">文件的传输编码</param>
        /// <param name="characterSet">文件的字符编码格式</param>
        protected void GetStartPosAndFileSizeAndContentEncoding(byte[] pData, out long offset, out long fileSize, 
            out string contentEncoding, out string transferEncoding, out string characterSet)
        {
            // Scans the header bytes as ASCII text to find where the body starts and to read four
            // values. Each value falls back to 0 or an empty string when its name is absent.
            contentEncoding = null; transferEncoding = null; characterSet = null;
            fileSize = 0;
            byte[] baValue;
            int nValueEnd = 0;
            string sHead = Encoding.ASCII.GetString(pData);
            string sHeadEnd = "\r\n\r\n";
            // The body starts right after the first CRLF CRLF; if none is present, IndexOf gives
            // -1 and the offset becomes 3.
            offset = sHead.IndexOf(sHeadEnd) + sHeadEnd.Length;

            // Names are searched in a lowercase copy so matching ignores case. ASCII lowercasing
            // keeps every index the same, so positions found here are used to copy the original
            // bytes from pData, and the values keep their original case.
            sHead = sHead.ToLower();
            string sFieldName = "content-length";

            // The name is searched for anywhere in the header text and the first occurrence is
            // used.
            int found = sHead.IndexOf(sFieldName);
            if (found == -1) { fileSize = 0; }
            else
            {
                // Skipping the name and one more character steps over the colon. The copy runs
                // through the CR, and Trim removes the leading space and the CR. For example,
                // "Content-Length: 1234" followed by CRLF gives the bytes " 1234\r", which trim to
                // "1234" and parse as 1234. A non-numeric value makes long.Parse throw
                // FormatException.
                found = found + sFieldName.Length + 1;
                nValueEnd = sHead.IndexOf("\r\n", found);
                if (nValueEnd == 0) { fileSize = 0; }
                else
                {
                    baValue = new byte[nValueEnd - found + 1];
                    Array.Copy(pData, found, baValue, 0, nValueEnd - found + 1);
                    fileSize = long.Parse(Encoding.ASCII.GetString(baValue).Trim());
                }
            }
            // Content-Encoding is read the same way and only passed on in the ResponseData header;
            // the body bytes are not decoded.
            sFieldName = "content-encoding";

            found = sHead.IndexOf(sFieldName);
            if (found == -1) { contentEncoding = ""; }
            else
            {
                found = found + sFieldName.Length + 1;
                nValueEnd = sHead.IndexOf("\r\n", found);
                if (nValueEnd == 0) { contentEncoding = ""; }
                else
                {
                    baValue = new byte[nValueEnd - found + 1];
                    Array.Copy(pData, found, baValue, 0, nValueEnd - found + 1);
                    contentEncoding = Encoding.ASCII.GetString(baValue).Trim();
                }
            }

            // The transfer-encoding value is what ResponseBySocksProxy compares with "chunked" to
            // decide whether to strip chunk framing.
            sFieldName = "transfer-encoding";
            found = sHead.IndexOf(sFieldName);
            if (found == -1) { transferEncoding = ""; }
            else
            {
                found = found + sFieldName.Length + 1;
                nValueEnd = sHead.IndexOf("\r\n", found);
                if (nValueEnd == 0) { transferEncoding = ""; }
                else
                {
                    baValue = new byte[nValueEnd - found + 1];
                    Array.Copy(pData, found, baValue, 0, nValueEnd - found + 1);
                    transferEncoding = Encoding.ASCII.GetString(baValue).Trim();
                }
            }

            // charset is normally a parameter of Content-Type, so the extra character skipped here
            // is the equals sign, and the value runs to the end of that line. "Content-Type:
            // text/html; charset=utf-8" gives "utf-8".
            sFieldName = "charset";
            found = sHead.IndexOf(sFieldName);
            if (found == -1) { characterSet = ""; }
            else
            {
                found = found + sFieldName.Length + 1;
                nValueEnd = sHead.IndexOf("\r\n", found);
                if (nValueEnd == 0) { characterSet = ""; }
                else
                {
                    baValue = new byte[nValueEnd - found + 1];
                    Array.Copy(pData, found, baValue, 0, nValueEnd - found + 1);
                    characterSet = Encoding.ASCII.GetString(baValue).Trim();
                }
            }
        }
    }
}
