/*
 * Appends one line to Phoebe.log in the application data folder, with an optional local-time
 * prefix.
 */
using System;
using System.IO;

namespace Com.Zenvalor.Phoebe.PhoebeGlobal
{
    /// <summary>
    /// 日志
    /// </summary>
    public static class PhoebeGlobalTrace
    {
        /// <summary>
        /// 将信息写入数据目录下的日志文件Phoebe.log
        /// </summary>
        /// <param name="sMsg">日志信息</param>
        /// <param name="bWithTime">是否在信息前加上时间</param>
        public static void WriteMsgLog(string sMsg, bool bWithTime)
        {
            if (bWithTime)
            {
                // The format string ends with a space, which separates the timestamp from the
                // message.
                sMsg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + sMsg;
            }
            // AppendAllText creates the log file if it is missing, and GetAppDataPath has already
            // created the folder.
            File.AppendAllText(Path.Combine(PhoebeGlobalUtil.GetAppDataPath(), "Phoebe.log"), sMsg + Environment.NewLine);
        }
    }
}
