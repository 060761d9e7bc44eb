using System;

namespace Com.Zenvalor.Phoebe.NetLink
{
    /// <summary>
    /// 传输应答数据
    /// </summary>
    public class ResponseData
    {
        /// <summary>
        /// 应答的http头信息
        /// </summary>
        public ResponseHTTPHead httpHead = new ResponseHTTPHead();
        /// <summary>
        /// 应答数据是否写在ResponseDataFile中
        /// </summary>
        public bool UsingFile = false;
        /// <summary>
        /// 请求中调用者的附加信息
        /// </summary>
        public object Tag = null;
        /// <summary>
        /// 请求的传输类型
        /// </summary>
        public TransType TransportType = TransType.Normal;
        /// <summary>
        /// 保存应答数据的文件
        /// </summary>
        public string ResponseDataFile = null;
        /// <summary>
        /// 应答数据（不使用文件时）
        /// </summary>
        public byte[] ResponseDataArray = null;
    }
}
