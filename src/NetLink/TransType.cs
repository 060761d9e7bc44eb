/*
 * Lists the transfer kinds: a normal transfer, six upload variants and an update download. Values
 * are implicit, numbered from zero in declaration order, with Normal as 0.
 */
using System;

namespace Com.Zenvalor.Phoebe.NetLink
{
    /// <summary>
    /// 传输类型，上传类型的文本以gbk编码发送
    /// </summary>
    public enum TransType
    {
        /// <summary>
        /// 普通传输
        /// </summary>
        Normal,
        AnonymouesUpload,
        PrintCommonUpload,
        PrintSynchronousUpload,
        QuickCommonUpload,
        QuickPrintUpload,
        QuickSynchronousUpload,
        /// <summary>
        /// 更新下载，已存在的应答文件被替换
        /// </summary>
        UpdateDownload
    }
}
