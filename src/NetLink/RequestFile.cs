using System;

namespace Com.Zenvalor.Phoebe.NetLink
{
    /// <summary>
    /// 请求中发送的文件
    /// </summary>
    public class RequestFile
    {
        /// <summary>
        /// 发送的本地文件
        /// </summary>
        public string FileName = null;
        /// <summary>
        /// 在文件数据之前发送的文本，multipart/form-data时为该部分的头信息及空行
        /// </summary>
        public string ContentInfo = "";
    }
}
