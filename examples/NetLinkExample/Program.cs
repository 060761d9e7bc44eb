/*
 * Turns command-line arguments into a RequestData and the static Proxy settings, then sends the
 * request through HTTPTrans. Errors and send/receive progress go to standard error. The response
 * goes to standard output: the saved file path when it was written to a file, otherwise the body
 * decoded as UTF-8. The exit code is 0 only if the response delegate ran before Transport
 * returned.
 */
using System;
using System.Text;
using Com.Zenvalor.Phoebe.NetLink;
using Com.Zenvalor.Phoebe.PhoebeGlobal;

namespace Com.Zenvalor.Phoebe.NetLinkExample
{
    /// <summary>
    /// NetLink示例：作为调用者取得一个url（或POST文本），可经http/socks4/socks5代理
    /// 用法：&lt;url&gt; [-d &lt;text&gt;] [-o &lt;file&gt;] [--proxy http|socks4|socks5 &lt;ip&gt; &lt;port&gt; [&lt;user&gt; &lt;password&gt;]]
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: <url> [-d <text>] [-o <file>] [--proxy http|socks4|socks5 <ip> <port> [<user> <password>]]");
                // Exit code 2 means no arguments were given; 1 is kept for a request that got no
                // response.
                return 2;
            }
            RequestData clRequestData = new RequestData();
            // The first argument is always the target and is stored as HTTPHost; options are read
            // from the second argument on.
            clRequestData.httpHead.HTTPHost = args[0];
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "-d")
                {
                    clRequestData.httpHead.HTTPMethod = "POST";
                    clRequestData.httpHead.HTTPContentType = "application/x-www-form-urlencoded";
                    // Each -d switches the request to a form-encoded POST and appends one more
                    // text, so repeated -d flags add several texts.
                    clRequestData.RequestDataTexts.Add(args[++i]);
                }
                else if (args[i] == "-o")
                {
                    clRequestData.ResponseUsingFile = true;
                    clRequestData.ResponseFile = args[++i];
                }
                else if (args[i] == "--proxy")
                {
                    // Proxy is static state, so these values must be set before SetProxy is called
                    // below.
                    Proxy.UsingFlag = true;
                    // Parsing ignores case, so "socks5" matches SOCKS5; an unknown name makes
                    // Enum.Parse throw.
                    Proxy.ProxyType = (ProxyTypes)Enum.Parse(typeof(ProxyTypes), args[++i], true);
                    Proxy.IP = args[++i];
                    Proxy.Port = args[++i];
                    if (i + 2 < args.Length && args[i + 1] != "-d" && args[i + 1] != "-o")
                    {
                        Proxy.Username = args[++i];
                        Proxy.Password = args[++i];
                    }
                }
            }

            // The response lambda captures and sets this flag, and Main reads it after Transport
            // returns to pick the exit code.
            bool bResponded = false;
            Callback clCallback = new Callback(
                (clGuid, errorCode, clData) => Console.Error.WriteLine("error code: " + errorCode),
                (clGuid, lDataHasSend, lDataTotal) => Console.Error.WriteLine("sent " + lDataHasSend + "/" + lDataTotal),
                (clGuid, lDataHasRev, lDataTotal) => Console.Error.WriteLine("received " + lDataHasRev + "/" + lDataTotal),
                (clGuid, clResponseData) =>
                {
                    bResponded = true;
                    if (clResponseData.UsingFile)
                    {
                        Console.WriteLine(clResponseData.ResponseDataFile);
                    }
                    else
                    {
                        Console.WriteLine(Encoding.UTF8.GetString(clResponseData.ResponseDataArray));
                    }
                });

            Protocal clProtocal = new HTTPTrans();
            clProtocal.SetProxy();
            clProtocal.Transport(Guid.NewGuid(), clRequestData, clCallback);
            return bResponded ? 0 : 1;
        }
    }
}
