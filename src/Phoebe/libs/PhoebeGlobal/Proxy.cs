using System;

namespace Com.Zenvalor.Phoebe.PhoebeGlobal
{
    /// <summary>
    /// 程序的代理服务器设置，未设置的项为""
    /// </summary>
    public static class Proxy
    {
        /// <summary>
        /// 是否使用代理
        /// </summary>
        public static bool UsingFlag = false;
        /// <summary>
        /// 代理服务器地址
        /// </summary>
        public static string IP = "";
        /// <summary>
        /// 代理服务器端口
        /// </summary>
        public static string Port = "";
        /// <summary>
        /// 代理用户名
        /// </summary>
        public static string Username = "";
        /// <summary>
        /// 代理密码
        /// </summary>
        public static string Password = "";
        /// <summary>
        /// 代理类型
        /// </summary>
        public static ProxyTypes ProxyType = ProxyTypes.HTTP;
    }
}
