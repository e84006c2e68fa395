/*
 * Tests for the disk cleanup service running on its default backend, with SystemDrive, SystemRoot,
 * TEMP and USERPROFILE pointed at a fresh folder under the temp path so every cleanup only touches
 * files the test wrote there. The constructor saves those variables and redirects them, the
 * helpers create sized files (optionally backdated) under that root or a WeChat account folder,
 * and Dispose restores the variables and deletes the root. Each test runs a cleanup or a WeChat
 * scan and checks the counts returned and which files survived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using windows;
using windows.微信清理;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace windows.tests
{
    /// <summary>每个任务一条测试，走默认磁盘清理后端，环境变量指向测试自己建的目录。</summary>
    public sealed class 清理任务测试 : IDisposable
    {
        private static readonly string[] 变量名 = { "SystemDrive", "SystemRoot", "TEMP", "USERPROFILE" };
        /// <summary>
        /// Values before redirection, restored in Dispose; a variable that was unset is saved as
        /// null and set back to null.
        /// </summary>
        private readonly Dictionary<string, string> 原值 = new Dictionary<string, string>();
        /// <summary>
        /// A new GUID per test instance keeps each test's tree apart from leftovers of earlier
        /// runs.
        /// </summary>
        private readonly string 根 = Path.Combine(Path.GetTempPath(), "清理测试" + Guid.NewGuid().ToString("N"));
        private readonly string 账号;

        public 清理任务测试()
        {
            foreach (string 名 in 变量名) 原值[名] = Environment.GetEnvironmentVariable(名);
            Directory.CreateDirectory(根);
            Environment.SetEnvironmentVariable("SystemDrive", 根);
            Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(根, "Windows"));
            Environment.SetEnvironmentVariable("TEMP", Path.Combine(根, "Temp"));
            Environment.SetEnvironmentVariable("USERPROFILE", Path.Combine(根, "Users", "甲"));
            // Account folder under the redirected profile; 写微信文件 places its files here.
            账号 = Path.Combine(根, "Users", "甲", "Documents", "xwechat_files", "wxid_1");
        }

        public void Dispose()
        {
            foreach (var 项 in 原值) Environment.SetEnvironmentVariable(项.Key, 项.Value);
            // Recursive delete removes everything the test created, including files the cleanup
            // left behind.
            Directory.Delete(根, true);
        }

        /// <summary>
        /// Writes a zero-filled file of the given size under the root, creating its folders; with
        /// 旧文件 set, the last write time is pushed back three days.
        /// </summary>
        private string 写文件(string 相对路径, int 字节数, bool 旧文件)
        {
            string 路径 = Path.Combine(根, 相对路径);
            Directory.CreateDirectory(Path.GetDirectoryName(路径));
            File.WriteAllBytes(路径, new byte[字节数]);
            if (旧文件) File.SetLastWriteTimeUtc(路径, DateTime.UtcNow.AddDays(-3));
            return 路径;
        }

        private string 写微信文件(string 子目录, int 字节数) => 写文件(Path.Combine(账号, 子目录, "f.dat"), 字节数, false);

        [Fact]
        public void 按释放量删除旧文件保留新文件()
        {
            // Only the two backdated files are meant to be deleted here; the fresh one under Temp
            // must survive.
            string 旧1 = 写文件(Path.Combine("Temp", "a", "old.tmp"), 100, true);
            string 旧2 = 写文件(Path.Combine("Windows", "Temp", "old.log"), 50, true);
            string 新 = 写文件(Path.Combine("Temp", "new.tmp"), 10, false);
            using (var 服务 = new 磁盘清理服务())
            {
                var 结果 = 清理规则测试.运行到结束(服务, new 磁盘清理请求
                { 模式 = 磁盘清理模式.按释放量, 触发原因 = "测试", 目标释放字节 = 1L << 50 });
                Assert.Equal(磁盘清理停止原因.候选耗尽, 结果.停止原因);
                Assert.Equal(2, 结果.已删除文件数);
                // The one deleted directory is Temp\a, left empty once old.tmp is gone; Temp
                // itself still holds new.tmp.
                Assert.Equal(1, 结果.已删除目录数);
                // 100 + 50 bytes from the two old files.
                Assert.Equal(150, 结果.已删除逻辑字节数);
            }
            Assert.False(File.Exists(旧1) || File.Exists(旧2) || Directory.Exists(Path.GetDirectoryName(旧1)));
            Assert.True(File.Exists(新));
        }

        [Fact]
        public void 最大清理删除新文件清空回收站并按请求处理微信缓存()
        {
            string 新 = 写文件(Path.Combine("Temp", "new.tmp"), 10, false);
            string 回收 = 写文件(Path.Combine("$Recycle.Bin", "S-1-5-21", "$R1.txt"), 10, false);
            string 微信缓存 = 写微信文件("cache", 20);
            using (var 服务 = new 磁盘清理服务())
            {
                var 请求 = new 磁盘清理请求 { 模式 = 磁盘清理模式.最大清理, 触发原因 = "测试", 排除微信数据 = true };
                清理规则测试.运行到结束(服务, 请求);
                Assert.False(File.Exists(新) || File.Exists(回收));
                // The recycle bin's contents are removed but the SID folder itself stays.
                Assert.True(Directory.Exists(Path.GetDirectoryName(回收)));
                Assert.True(File.Exists(微信缓存));
                // The same request object is reused with only the WeChat exclusion cleared, so the
                // second run also reaches the cache.
                请求.排除微信数据 = false;
                清理规则测试.运行到结束(服务, 请求);
                Assert.False(File.Exists(微信缓存));
            }
        }

        [Fact]
        public void 扫描微信按级别分别计数()
        {
            写微信文件("cache", 10);
            写微信文件("temp", 20);
            写微信文件(Path.Combine("msg", "video"), 300);
            写微信文件("db_storage", 4000);
            using (var 服务 = new 磁盘清理服务())
            {
                var 缓存 = 服务.扫描微信(微信4清理级别.缓存);
                var 深度 = 服务.扫描微信(微信4清理级别.深度);
                // The cache level counts cache and temp, 2 files and 10 + 20 = 30 bytes; the deep
                // level adds msg\video, 3 files and 330 bytes; db_storage is in neither.
                Assert.Equal(new[] { 2L, 30L, 3L, 330L }, new[] { 缓存.文件数, 缓存.总字节数, 深度.文件数, 深度.总字节数 });
            }
        }

        [Fact]
        public void 微信清理删除该级别文件且不碰数据库()
        {
            string 缓存 = 写微信文件("cache", 10);
            string 附件 = 写微信文件(Path.Combine("msg", "attach"), 20);
            string 数据库 = 写微信文件("db_storage", 30);
            using (var 服务 = new 磁盘清理服务())
            {
                var 完成 = new ManualResetEventSlim();
                微信4清理结果 结果 = null;
                // WeChat cleanup reports completion through this event, so the test waits on it
                // instead of polling progress.
                服务.微信任务完成 += (任务, 完成结果) => { 结果 = 完成结果; 完成.Set(); };
                Assert.True(服务.尝试开始微信清理(new 微信4清理请求 { 级别 = 微信4清理级别.缓存 }));
                // Cleanup finishes off the test thread; the 30-second wait keeps a hung run from
                // blocking the suite.
                Assert.True(完成.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(1, 结果.已删除文件数);
                Assert.False(File.Exists(缓存));
                Assert.True(File.Exists(附件) && File.Exists(数据库));
            }
        }

        [Fact]
        public void 设置json显示后检查为真()
        {
            api.设置json自己显示IEWeb();
            Assert.True(api.is设置json自己显示IEWeb());
        }
    }
}
