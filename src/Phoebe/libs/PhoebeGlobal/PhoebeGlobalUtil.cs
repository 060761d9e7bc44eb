/*
 * Builds the Phoebe folder path under the user's roaming application data and makes sure the
 * folder exists before returning it.
 */
using System;
using System.IO;

namespace Com.Zenvalor.Phoebe.PhoebeGlobal
{
    /// <summary>
    /// 全局工具函数
    /// </summary>
    public static class PhoebeGlobalUtil
    {
        /// <summary>
        /// 获得程序的数据目录（用户应用程序数据目录下的Phoebe），不存在时创建
        /// </summary>
        /// <returns>数据目录，末尾不含分隔符</returns>
        public static string GetAppDataPath()
        {
            string sPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Phoebe");
            // CreateDirectory does nothing when the folder already exists, so calling this again
            // is harmless.
            Directory.CreateDirectory(sPath);
            return sPath;
        }
    }
}
