using System;

namespace Com.Zenvalor.Phoebe.NetLink
{
    /// <summary>
    /// 请求的http头信息
    /// </summary>
    public class RequestHTTPHead
    {
        /// <summary>
        /// 请求的url，可不含"http://"
        /// </summary>
        public string HTTPHost = null;
        /// <summary>
        /// 请求方法：GET或POST
        /// </summary>
        public string HTTPMethod = "GET";
        /// <summary>
        /// POST的数据类型：text/xml、application/x-www-form-urlencoded或multipart/form-data
        /// </summary>
        public string HTTPContentType = null;
        /// <summary>
        /// Authorization头，为null时不发送
        /// </summary>
        public string HTTPAuthorization = null;
        /// <summary>
        /// 匿名用户（anony头），为null时不发送
        /// </summary>
        public string AnonymouseUser = null;
    }
}
