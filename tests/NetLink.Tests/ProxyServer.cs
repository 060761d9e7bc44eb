/*
 * Starts a tinyproxy or danted process for one test. It writes the configuration into its own
 * temporary directory, makes the process listen on a free loopback port, and waits until that port
 * accepts TCP connections. Tests hold it in a using declaration, so Dispose kills the process and
 * deletes the directory when the test ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Com.Zenvalor.Phoebe.NetLink.Tests
{
    /// <summary>
    /// 测试启动的代理服务器进程（tinyproxy或danted），监听127.0.0.1上的空闲端口
    /// </summary>
    public sealed class ProxyServer : IDisposable
    {
        /// <summary>
        /// The port is picked before the process exists and then written into its configuration.
        /// </summary>
        public int Port = TestServer.FreePort();
        private Process m_clProcess;
        private string m_sDir = Directory.CreateTempSubdirectory("phoebe-proxy").FullName;

        public static ProxyServer StartTinyproxy(string sUser, string sPassword)
        {
            ProxyServer clServer = new ProxyServer();
            string sConf = Path.Combine(clServer.m_sDir, "tinyproxy.conf");
            // tinyproxy listens on loopback, accepts clients only from loopback, and requires
            // basic authentication with the given user and password.
            File.WriteAllText(sConf, "Port " + clServer.Port + "\nListen 127.0.0.1\nAllow 127.0.0.1\nBasicAuth " + sUser + " " + sPassword + "\n");
            clServer.Start("tinyproxy", "-d -c " + sConf);
            return clServer;
        }

        public static ProxyServer StartDanted()
        {
            ProxyServer clServer = new ProxyServer();
            string sConf = Path.Combine(clServer.m_sDir, "danted.conf");
            // danted requires no authentication from clients or SOCKS requests, and relays from
            // loopback clients to any destination.
            File.WriteAllText(sConf, "logoutput: stderr\ninternal: 127.0.0.1 port = " + clServer.Port + "\nexternal: 127.0.0.1\n"
                + "clientmethod: none\nsocksmethod: none\nuser.privileged: root\nuser.unprivileged: nobody\n"
                + "client pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }\nsocks pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }\n");
            clServer.Start("danted", "-f " + sConf + " -p " + Path.Combine(clServer.m_sDir, "danted.pid"));
            return clServer;
        }

        private void Start(string sFileName, string sArguments)
        {
            ProcessStartInfo clInfo = new ProcessStartInfo(sFileName, sArguments);
            // Both streams are redirected and read asynchronously so that full output pipes cannot
            // block the proxy process.
            clInfo.RedirectStandardOutput = true;
            clInfo.RedirectStandardError = true;
            m_clProcess = Process.Start(clInfo);
            m_clProcess.BeginOutputReadLine();
            m_clProcess.BeginErrorReadLine();
            // Up to 100 attempts, 100 ms apart (about 10 seconds); the first connection that
            // succeeds shows the proxy is listening.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", Port).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            // On timeout the process and directory are cleaned up before the exception is thrown.
            Dispose();
            throw new Exception(sFileName + " did not start listening on port " + Port);
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, not only the top process.
            m_clProcess.Kill(true);
            m_clProcess.WaitForExit();
            Directory.Delete(m_sDir, true);
        }
    }
}
