/*
 * Implements the cleanup backend on the real file system. It finds targets in environment folders
 * and WeChat cache folders. Each target is walked depth first to list files older than a day, or
 * all files in maximum mode, plus folders that would end up empty. Candidates are deleted one at a
 * time with classified failures. It also launches the recycle-bin, cleanmgr and DISM fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using windows.微信清理;

namespace windows
{
    /// <summary>
    /// 真实文件系统上的清理后端。每次调用都重新读取 SystemDrive、SystemRoot、TEMP 和 USERPROFILE，
    /// 这些变量未设置时找不到任何目标。
    /// </summary>
    public sealed class 默认磁盘清理后端 : I磁盘清理扫描进度后端, I磁盘清理系统兜底
    {
        public 磁盘空间信息 读取系统盘空间()
        {
            // SystemDrive holds a drive such as C:, so appending the separator gives the root C:\.
            string 根目录 = Environment.GetEnvironmentVariable("SystemDrive") + Path.DirectorySeparatorChar;
            var 驱动器 = new DriveInfo(根目录);
            return new 磁盘空间信息 { 根目录 = 根目录, 总字节 = 驱动器.TotalSize, 可用字节 = 驱动器.AvailableFreeSpace };
        }

        public IReadOnlyList<磁盘清理目标> 发现目标(bool 最大清理)
        {
            var 目标集 = new List<磁盘清理目标>();
            string 系统目录 = Environment.GetEnvironmentVariable("SystemRoot");
            添加系统目标(目标集, "用户临时文件", Environment.GetEnvironmentVariable("TEMP"));
            if (!string.IsNullOrEmpty(系统目录))
            {
                添加系统目标(目标集, "Windows 临时文件", Path.Combine(系统目录, "Temp"));
                // The update download cache is a target only in maximum cleanup.
                if (最大清理) 添加系统目标(目标集, "Windows 更新缓存", Path.Combine(系统目录, "SoftwareDistribution", "Download"));
            }
            // 与微信4清理服务的"缓存"级别共用同一份目录查找。
            foreach (string 路径 in 微信4清理服务.查找清理目录(微信4清理级别.缓存))
                目标集.Add(new 磁盘清理目标 { 名称 = "微信缓存", 路径 = 路径, 是微信数据 = true });
            return 目标集;
        }

        /// <summary>
        /// Only these system targets get 删除空目录; the WeChat cache targets added in 发现目标 leave it
        /// false.
        /// </summary>
        private static void 添加系统目标(List<磁盘清理目标> 目标集, string 名称, string 路径)
        {
            // Unset or missing folders are skipped, so the list may be empty.
            if (!string.IsNullOrEmpty(路径) && Directory.Exists(路径))
                目标集.Add(new 磁盘清理目标 { 名称 = 名称, 路径 = 路径, 删除空目录 = true });
        }

        public IReadOnlyList<磁盘清理候选文件> 枚举可删除文件(磁盘清理目标 目标, bool 最大清理, DateTime 现在Utc)
            => 枚举可删除文件(目标, 最大清理, 现在Utc, int.MaxValue, () => false);

        /// <summary>
        /// The shorter overloads forward to the longest one, filling in no cap, no stop, an empty
        /// exclusion set and a no-op progress callback.
        /// </summary>
        public IReadOnlyList<磁盘清理候选文件> 枚举可删除文件(磁盘清理目标 目标, bool 最大清理, DateTime 现在Utc,
            int 最多数量, Func<bool> 应停止)
            => 枚举可删除文件(目标, 最大清理, 现在Utc, 最多数量, 应停止, new HashSet<string>());

        public IReadOnlyList<磁盘清理候选文件> 枚举可删除文件(磁盘清理目标 目标, bool 最大清理, DateTime 现在Utc,
            int 最多数量, Func<bool> 应停止, ISet<string> 已排除路径)
            => 枚举可删除文件(目标, 最大清理, 现在Utc, 最多数量, 应停止, 已排除路径, _ => { });

        public IReadOnlyList<磁盘清理候选文件> 枚举可删除文件(磁盘清理目标 目标, bool 最大清理, DateTime 现在Utc,
            int 最多数量, Func<bool> 应停止, ISet<string> 已排除路径, Action<string> 报告浏览进度)
        {
            var 结果 = new List<磁盘清理候选文件>();
            // In normal mode the cutoff is one day before 现在Utc. A file last written 23 hours
            // earlier is kept, and one written 25 hours earlier is a candidate. DateTime.MaxValue
            // admits every file.
            if (目标 != null && Directory.Exists(目标.路径))
                浏览目录(目标, 目标.路径, 最大清理 ? DateTime.MaxValue : 现在Utc.AddDays(-1), 最多数量, 应停止, 已排除路径, 报告浏览进度, 结果);
            return 结果;
        }

        /// <summary>
        /// Depth first, without following links or junctions. Returns true when everything in the
        /// folder is a candidate, so the folder is empty once they are deleted; such a folder is
        /// listed after its contents.
        /// </summary>
        private static bool 浏览目录(磁盘清理目标 目标, string 目录, DateTime 最晚修改Utc, int 最多数量,
            Func<bool> 应停止, ISet<string> 已排除路径, Action<string> 报告浏览进度, List<磁盘清理候选文件> 结果)
        {
            // Reported before reading, so a folder that fails to open is still shown.
            报告浏览进度(目录);
            FileSystemInfo[] 条目集;
            try { 条目集 = new DirectoryInfo(目录).GetFileSystemInfos(); }
            catch (Exception) { return false; }
            bool 将变空 = true;
            foreach (var 条目 in 条目集)
            {
                // Reaching the cap or a stop returns false at once, leaving the partial list in 结果
                // and no folder entries for unfinished levels.
                if (结果.Count >= 最多数量 || 应停止()) return false;
                // Excluded entries and reparse points are never entered or listed, and they keep
                // the folder from counting as empty.
                if (已排除路径.Contains(条目.FullName) || (条目.Attributes & FileAttributes.ReparsePoint) != 0) 将变空 = false;
                else if (条目 is DirectoryInfo)
                {
                    // A subfolder is listed only if all its contents were listed, the target
                    // allows folder removal and the cap still has room. It comes after its
                    // contents, so deleting in list order empties it first.
                    if (浏览目录(目标, 条目.FullName, 最晚修改Utc, 最多数量, 应停止, 已排除路径, 报告浏览进度, 结果)
                        && 目标.删除空目录 && 结果.Count < 最多数量)
                        结果.Add(new 磁盘清理候选文件 { 路径 = 条目.FullName, 是目录 = true });
                    else 将变空 = false;
                }
                else if (条目.LastWriteTimeUtc <= 最晚修改Utc)
                    结果.Add(new 磁盘清理候选文件 { 路径 = 条目.FullName, 字节数 = ((FileInfo)条目).Length });
                else 将变空 = false;
            }
            return 将变空;
        }

        public 磁盘清理删除结果 删除文件(磁盘清理目标 目标, 磁盘清理候选文件 文件)
        {
            try
            {
                if (文件.是目录)
                {
                    if (!Directory.Exists(文件.路径)) return 未删除(磁盘清理文件问题.已不存在, null);
                    // A folder is removed only if it is empty at delete time; anything left inside
                    // is reported as 目录非空.
                    if (Directory.EnumerateFileSystemEntries(文件.路径).Any()) return 未删除(磁盘清理文件问题.目录非空, null);
                    Directory.Delete(文件.路径);
                    return new 磁盘清理删除结果 { 已删除 = true };
                }
                var 信息 = new FileInfo(文件.路径);
                if (!信息.Exists) return 未删除(磁盘清理文件问题.已不存在, null);
                // The length is read before deleting so the freed size can be reported.
                long 字节数 = 信息.Length;
                信息.Delete();
                return new 磁盘清理删除结果 { 已删除 = true, 字节数 = 字节数 };
            }
            catch (DirectoryNotFoundException 异常) { return 未删除(磁盘清理文件问题.已不存在, 异常.HResult); }
            catch (UnauthorizedAccessException 异常) { return 未删除(磁盘清理文件问题.访问受限, 异常.HResult); }
            // ERROR_SHARING_VIOLATION (32) and ERROR_LOCK_VIOLATION (33).
            catch (IOException 异常) when ((异常.HResult & 0xFFFF) == 32 || (异常.HResult & 0xFFFF) == 33)
            { return 未删除(磁盘清理文件问题.文件占用, 异常.HResult); }
            catch (Exception 异常) { return 未删除(磁盘清理文件问题.未分类, 异常.HResult); }
        }

        private static 磁盘清理删除结果 未删除(磁盘清理文件问题 问题, int? 错误码)
            => new 磁盘清理删除结果 { 问题分类 = 问题, 错误码 = 错误码 };

        public void 清空回收站(string 根目录)
        {
            string 回收站 = Path.Combine(根目录, "$Recycle.Bin");
            if (!Directory.Exists(回收站)) return;
            // 只删各用户目录里的内容，目录本身保留；删不掉的留着。
            foreach (string 用户目录 in Directory.GetDirectories(回收站))
            {
                try
                {
                    foreach (string 条目 in Directory.GetFileSystemEntries(用户目录))
                    {
                        try { if (Directory.Exists(条目)) Directory.Delete(条目, true); else File.Delete(条目); }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }
            }
        }

        public void 运行Windows磁盘清理(string 根目录, TimeSpan 最长等待)
        {
            // Only the first character of the root, the drive letter, goes to /d. The wait is
            // clamped to 0 through int.MaxValue ms, and a null process is skipped.
            using (var 进程 = 启动隐藏进程("cleanmgr.exe", "/verylowdisk /d " + 根目录.Substring(0, 1)))
                进程?.WaitForExit((int)Math.Min(int.MaxValue, Math.Max(0, 最长等待.TotalMilliseconds)));
        }

        /// <summary>
        /// Starts DISM and releases the process handle at once without waiting for it to finish.
        /// </summary>
        public void 启动Windows组件清理()
            => 启动隐藏进程("Dism.exe", "/Online /Cleanup-Image /StartComponentCleanup")?.Dispose();

        /// <summary>
        /// Starts the tool without a console window; Process.Start may return null, which both
        /// callers handle with ?.
        /// </summary>
        private static Process 启动隐藏进程(string 程序, string 参数)
            => Process.Start(new ProcessStartInfo(程序, 参数) { UseShellExecute = false, CreateNoWindow = true });
    }
}
