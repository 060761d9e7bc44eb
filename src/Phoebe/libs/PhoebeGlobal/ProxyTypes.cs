/*
 * Names the proxy protocols that the example's --proxy option parses.
 */
using System;

namespace Com.Zenvalor.Phoebe.PhoebeGlobal
{
    /// <summary>
    /// 代理类型
    /// </summary>
    public enum ProxyTypes
    {
        HTTP,
        SOCKS4,
        SOCKS5
    }
}
