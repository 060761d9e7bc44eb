using System;

namespace Com.Zenvalor.Phoebe.NetLink
{
    /// <summary>
    /// 应答的http头信息
    /// </summary>
    public class ResponseHTTPHead
    {
        /// <summary>
        /// 内容编码（Content-Encoding）
        /// </summary>
        public string ContentEncoding = null;
        /// <summary>
        /// 字符编码（charset）
        /// </summary>
        public string CharacterSet = null;
    }
}
