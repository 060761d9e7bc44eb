// 替代品（stand-in）：Mentalis ProxySocket 库的替代实现，没有可用的包提供该库。
// 按 HttpTrans.cs 中的调用编写，只含被调用的成员：经socks4/socks5代理连接目标主机，
// Send、Receive、Close 及超时设置均为 Socket 自身的。
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Org.Mentalis.Network.ProxySocket
{
    /// <summary>
    /// 代理类型
    /// </summary>
    public enum ProxyTypes
    {
        /// <summary>
        /// This stub has no Https member, unlike the Mentalis library's ProxyTypes, which also
        /// offers Https for proxies that tunnel with HTTP CONNECT.
        /// </summary>
        None,
        Socks4,
        Socks5
    }

    /// <summary>
    /// 经socks代理连接的Socket
    /// </summary>
    public class ProxySocket : Socket
    {
        /// <summary>
        /// 代理服务器地址
        /// </summary>
        public IPEndPoint ProxyEndPoint = null;
        /// <summary>
        /// 代理用户名，socks4中为用户标识
        /// </summary>
        public string ProxyUser = "";
        /// <summary>
        /// 代理密码
        /// </summary>
        public string ProxyPass = "";
        /// <summary>
        /// 代理类型，None时直接连接目标主机
        /// </summary>
        public ProxyTypes ProxyType = ProxyTypes.None;

        public ProxySocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
            : base(addressFamily, socketType, protocolType)
        {
        }

        /// <summary>
        /// 开始经代理异步连接目标主机，完成后调用callback
        /// </summary>
        public new IAsyncResult BeginConnect(string host, int port, AsyncCallback callback, object state)
        {
            Task clTask = Task.Factory.StartNew(s => ConnectByProxy(host, port), state);
            clTask.ContinueWith(t => callback(t));
            return clTask;
        }

        /// <summary>
        /// 结束异步连接，连接或握手失败时抛出异常
        /// </summary>
        public new void EndConnect(IAsyncResult asyncResult)
        {
            ((Task)asyncResult).GetAwaiter().GetResult();
        }

        private void ConnectByProxy(string host, int port)
        {
            if (ProxyType == ProxyTypes.None)
            {
                Connect(host, port);
                return;
            }
            Connect(ProxyEndPoint);
            if (ProxyType == ProxyTypes.Socks4)
            {
                Socks4Connect(host, port);
            }
            else
            {
                Socks5Connect(host, port);
            }
        }

        /// <summary>
        /// socks4 CONNECT：目标主机的IPv4地址，ProxyUser为用户标识
        /// </summary>
        private void Socks4Connect(string host, int port)
        {
            IPAddress clAddress = Array.Find(Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork);
            byte[] baUser = Encoding.ASCII.GetBytes(ProxyUser);
            byte[] baRequest = new byte[9 + baUser.Length];
            baRequest[0] = 4;
            baRequest[1] = 1;
            baRequest[2] = (byte)(port >> 8);
            baRequest[3] = (byte)port;
            clAddress.GetAddressBytes().CopyTo(baRequest, 4);
            baUser.CopyTo(baRequest, 8);
            Send(baRequest);
            if (ReceiveAll(8)[1] != 90)
            {
                throw new SocketException((int)SocketError.ConnectionRefused);
            }
        }

        /// <summary>
        /// socks5：无认证，设置ProxyUser时也提供用户名/密码认证（RFC 1929），然后以域名CONNECT
        /// </summary>
        private void Socks5Connect(string host, int port)
        {
            bool bLogin = !string.IsNullOrEmpty(ProxyUser);
            Send(bLogin ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 });
            byte nMethod = ReceiveAll(2)[1];
            if (nMethod == 2 && bLogin)
            {
                byte[] baUser = Encoding.ASCII.GetBytes(ProxyUser);
                byte[] baPass = Encoding.ASCII.GetBytes(ProxyPass);
                byte[] baLogin = new byte[3 + baUser.Length + baPass.Length];
                baLogin[0] = 1;
                baLogin[1] = (byte)baUser.Length;
                baUser.CopyTo(baLogin, 2);
                baLogin[2 + baUser.Length] = (byte)baPass.Length;
                baPass.CopyTo(baLogin, 3 + baUser.Length);
                Send(baLogin);
                if (ReceiveAll(2)[1] != 0)
                {
                    throw new SocketException((int)SocketError.ConnectionRefused);
                }
            }
            else if (nMethod != 0)
            {
                throw new SocketException((int)SocketError.ConnectionRefused);
            }
            byte[] baHost = Encoding.ASCII.GetBytes(host);
            byte[] baRequest = new byte[7 + baHost.Length];
            baRequest[0] = 5;
            baRequest[1] = 1;
            baRequest[3] = 3;
            baRequest[4] = (byte)baHost.Length;
            baHost.CopyTo(baRequest, 5);
            baRequest[5 + baHost.Length] = (byte)(port >> 8);
            baRequest[6 + baHost.Length] = (byte)port;
            Send(baRequest);
            byte[] baReply = ReceiveAll(4);
            if (baReply[1] != 0)
            {
                throw new SocketException((int)SocketError.ConnectionRefused);
            }
            int nAddressLength = baReply[3] == 1 ? 4 : (baReply[3] == 4 ? 16 : ReceiveAll(1)[0]);
            ReceiveAll(nAddressLength + 2);
        }

        /// <summary>
        /// 接收指定长度的数据，连接关闭时抛出异常
        /// </summary>
        private byte[] ReceiveAll(int nLength)
        {
            byte[] baData = new byte[nLength];
            int nReceived = 0;
            while (nReceived < nLength)
            {
                int nReadSize = Receive(baData, nReceived, nLength - nReceived, SocketFlags.None);
                if (nReadSize == 0)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                nReceived += nReadSize;
            }
            return baData;
        }
    }
}
