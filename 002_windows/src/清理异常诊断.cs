/*
 * Turns an exception chain into diagnostic text, with labelled lines for each level.
 */
using System;
using System.Collections.Generic;

namespace windows
{
    public static class 清理异常诊断
    {
        /// <summary>异常及每一层内部异常的类型、HResult、消息和堆栈，按 "\r\n" 连接。</summary>
        public static string 格式化异常(Exception 异常)
        {
            var 行 = new List<string>();
            for (Exception 当前 = 异常; 当前 != null; 当前 = 当前.InnerException)
            {
                行.Add((ReferenceEquals(当前, 异常) ? "异常：" : "内部异常：") + 当前.GetType().FullName);
                // X8 always prints eight hex digits, so a negative HResult such as -1 appears as
                // FFFFFFFF.
                行.Add("HResult：0x" + 当前.HResult.ToString("X8"));
                行.Add("消息：" + 当前.Message);
                if (!string.IsNullOrEmpty(当前.StackTrace)) 行.Add("堆栈：" + 当前.StackTrace);
            }
            return string.Join("\r\n", 行);
        }
    }
}
