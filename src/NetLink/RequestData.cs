using System;
using System.Collections;

namespace Com.Zenvalor.Phoebe.NetLink
{
    /// <summary>
    /// 传输请求数据
    /// </summary>
    public class RequestData
    {
        /// <summary>
        /// 请求的http头信息
        /// </summary>
        public RequestHTTPHead httpHead = new RequestHTTPHead();
        /// <summary>
        /// 发送的文本数据（string）
        /// </summary>
        public ArrayList RequestDataTexts = new ArrayList();
        /// <summary>
        /// 发送的文件（RequestFile）
        /// </summary>
        public ArrayList RequestDataFiles = new ArrayList();
        /// <summary>
        /// 是否发送RequestDataFiles中的文件
        /// </summary>
        public bool UsingFile = false;
        /// <summary>
        /// 传输类型
        /// </summary>
        public TransType TransportType = TransType.Normal;
        /// <summary>
        /// 应答数据是否写入文件
        /// </summary>
        public bool ResponseUsingFile = false;
        /// <summary>
        /// 应答数据写入的文件，为空时写入以Guid命名的临时文件
        /// </summary>
        public string ResponseFile = "";
        /// <summary>
        /// 调用者的附加信息，随应答数据返回
        /// </summary>
        public object Tag = null;
    }
}
