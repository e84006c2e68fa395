/*
 * Finds the cache or deep-level folders under each WeChat 4 account directory, then scans or
 * deletes every file in them through the default disk backend. A scan runs synchronously on the
 * caller's thread. A cleanup runs on the thread pool, and a lock lets only one run at a time. 请求停止
 * sets a volatile flag that both the enumeration and the delete loop check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace windows.微信清理
{
    /// <summary>
    /// 微信 4 把每个账号的数据放在 %USERPROFILE%\Documents\xwechat_files 下各自的目录里。
    /// 只动各级别列出的子目录；db_storage 里是聊天数据库，永远不碰。
    /// </summary>
    public sealed class 微信4清理服务 : I微信4清理服务
    {
        private static readonly string[] 缓存子目录 = { "cache", "temp" };
        /// <summary>
        /// The deep level is the cache level plus the attach, video and file folders under msg.
        /// </summary>
        private static readonly string[] 深度子目录 =
        {
            "cache", "temp", Path.Combine("msg", "attach"), Path.Combine("msg", "video"), Path.Combine("msg", "file")
        };
        private readonly 默认磁盘清理后端 文件后端 = new 默认磁盘清理后端();
        private readonly object 同步锁 = new object();
        private bool 正在清理;
        /// <summary>
        /// The pool thread reads this without the lock, so volatile keeps the stop request visible.
        /// </summary>
        private volatile bool 停止请求;

        public event Action<微信4扫描结果> 扫描完成;
        public event Action<微信4清理进度> 进度更新;
        public event Action<微信4清理结果> 清理完成;

        /// <summary>各账号目录下该级别存在的子目录；USERPROFILE 未设置或目录不存在时为空。</summary>
        internal static List<string> 查找清理目录(微信4清理级别 级别)
        {
            var 目录集 = new List<string>();
            string 用户目录 = Environment.GetEnvironmentVariable("USERPROFILE");
            if (string.IsNullOrEmpty(用户目录)) return 目录集;
            string 数据目录 = Path.Combine(用户目录, "Documents", "xwechat_files");
            if (!Directory.Exists(数据目录)) return 目录集;
            foreach (string 账号目录 in Directory.GetDirectories(数据目录))
            {
                foreach (string 子目录 in 级别 == 微信4清理级别.深度 ? 深度子目录 : 缓存子目录)
                {
                    string 路径 = Path.Combine(账号目录, 子目录);
                    if (Directory.Exists(路径)) 目录集.Add(路径);
                }
            }
            return 目录集;
        }

        /// <summary>Every file of the level, any age, walked the same way as the disk cleanup.</summary>
        private IEnumerable<KeyValuePair<磁盘清理目标, 磁盘清理候选文件>> 枚举文件(微信4清理级别 级别, Func<bool> 应停止)
        {
            foreach (string 路径 in 查找清理目录(级别))
            {
                var 目标 = new 磁盘清理目标 { 名称 = "微信", 路径 = 路径, 是微信数据 = true };
                // True removes the age cutoff and int.MaxValue removes the count cap. The target
                // leaves 删除空目录 false, so only files are yielded and folders stay. Each folder's
                // full list is built before its first file is yielded.
                foreach (var 文件 in 文件后端.枚举可删除文件(目标, true, DateTime.UtcNow, int.MaxValue, 应停止))
                    yield return new KeyValuePair<磁盘清理目标, 磁盘清理候选文件>(目标, 文件);
            }
        }

        public 微信4扫描结果 扫描(微信4清理级别 级别, Func<bool> 应停止)
        {
            var 结果 = new 微信4扫描结果 { 级别 = 级别 };
            foreach (var 项 in 枚举文件(级别, 应停止))
            {
                结果.文件数++;
                结果.总字节数 += 项.Value.字节数;
            }
            // Reports whether the stop callback is true at the end, even if every file was already
            // counted.
            结果.已停止 = 应停止();
            扫描完成?.Invoke(结果);
            return 结果;
        }

        public bool 尝试开始(微信4清理请求 请求)
        {
            if (请求 == null) return false;
            lock (同步锁)
            {
                if (正在清理) return false;
                正在清理 = true;
                // A stop requested before this start is cleared, so it cannot cancel the new run.
                停止请求 = false;
            }
            微信4清理级别 级别 = 请求.级别;
            ThreadPool.QueueUserWorkItem(_ => 执行清理(级别));
            return true;
        }

        public void 请求停止() => 停止请求 = true;

        private void 执行清理(微信4清理级别 级别)
        {
            var 结果 = new 微信4清理结果 { 级别 = 级别 };
            try
            {
                // 读不了的账号目录让清理以已完成的部分结束，不让后台线程崩溃。
                try { 删除级别文件(级别, 结果); } catch (Exception) { }
                结果.已停止 = 停止请求;
                清理完成?.Invoke(结果);
            }
            finally
            {
                // Runs even if a 清理完成 handler throws, so later starts are not refused forever.
                lock (同步锁) 正在清理 = false;
            }
        }

        private void 删除级别文件(微信4清理级别 级别, 微信4清理结果 结果)
        {
            foreach (var 项 in 枚举文件(级别, () => 停止请求))
            {
                // Checked again before each delete, since a stop can arrive after the file was
                // listed.
                if (停止请求) break;
                var 删除结果 = 文件后端.删除文件(项.Key, 项.Value);
                if (删除结果.已删除)
                {
                    结果.已删除文件数++;
                    结果.已释放字节数 += 删除结果.字节数;
                }
                else 结果.失败文件数++;
                // Raised once per file on the pool thread, whether or not the delete succeeded.
                进度更新?.Invoke(new 微信4清理进度
                {
                    级别 = 级别, 已删除文件数 = 结果.已删除文件数, 已释放字节数 = 结果.已释放字节数,
                    失败文件数 = 结果.失败文件数, 当前路径 = 项.Value.路径
                });
            }
        }
    }
}
