using System;

namespace Com.Zenvalor.Phoebe.NetLink
{
    /// <summary>
    /// 传输错误码
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// 连接成功，开始接收应答
        /// </summary>
        TransportOK,
        /// <summary>
        /// 服务器上文件未找到（404等协议错误）
        /// </summary>
        FileNotFound,
        /// <summary>
        /// 网络错误：连接被拒绝、超时等
        /// </summary>
        WebException,
        /// <summary>
        /// 待发送的本地文件不存在
        /// </summary>
        LocalFileNotFound,
        /// <summary>
        /// 文件读写错误
        /// </summary>
        FileIOError,
        /// <summary>
        /// 未知错误
        /// </summary>
        UnknownError
    }
}
