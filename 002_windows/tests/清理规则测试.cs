/*
 * Checks the cleanup service's decisions against a small in-memory backend whose free space grows
 * by each deleted candidate's size, so thresholds, stopping and skip counts can be reached without
 * a real disk. The helper 后端 builds the backend with a given free space and a number of equal
 * candidates, 运行到结束 starts a request and polls 最新进度 until it stops running, and the tests then
 * check the stop reason and counts. Two events on the backend let a test hold a deletion in
 * progress to check single-run locking and stopping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using windows;
using Xunit;

namespace windows.tests
{
    /// <summary>真实磁盘做不出来的情形：用一个小的测试后端，可用空间随删除增长。</summary>
    public sealed class 清理规则测试
    {
        private const long GiB = 1L << 30;

        private sealed class 测试后端 : I磁盘清理后端
        {
            /// <summary>
            /// Disk size defaults to 100 GiB; the automatic tests change it to reach the small-disk
            /// branch.
            /// </summary>
            public long 总字节 = 100 * GiB;
            /// <summary>
            /// Read and updated with Interlocked because deletions run on the service's thread
            /// while the test thread reads the value.
            /// </summary>
            public long 可用字节;
            public List<磁盘清理候选文件> 候选 = new List<磁盘清理候选文件>();
            /// <summary>
            /// Starts set so deletions go straight through; a test resets it to hold the first
            /// deletion.
            /// </summary>
            public ManualResetEventSlim 放行 = new ManualResetEventSlim(true);
            /// <summary>
            /// Set on entering a deletion, letting a test wait until a run is actually inside 删除文件.
            /// </summary>
            public ManualResetEventSlim 已进入删除 = new ManualResetEventSlim();
            /// <summary>
            /// When set, replaces the default success path, which only adds the file's size to free
            /// space.
            /// </summary>
            public Func<磁盘清理候选文件, 磁盘清理删除结果> 删除;

            public 磁盘空间信息 读取系统盘空间()
                => new 磁盘空间信息 { 根目录 = "C:\\", 总字节 = 总字节, 可用字节 = Interlocked.Read(ref 可用字节) };
            public IReadOnlyList<磁盘清理目标> 发现目标(bool 最大清理)
                => new[] { new 磁盘清理目标 { 名称 = "测试", 路径 = "测试" } };
            /// <summary>
            /// Each target returns the same shared list, so candidates added to 候选 appear in the
            /// next enumeration.
            /// </summary>
            public IReadOnlyList<磁盘清理候选文件> 枚举可删除文件(磁盘清理目标 目标, bool 最大清理, DateTime 现在Utc) => 候选;
            public 磁盘清理删除结果 删除文件(磁盘清理目标 目标, 磁盘清理候选文件 文件)
            {
                已进入删除.Set();
                放行.Wait();
                if (删除 != null) return 删除(文件);
                Interlocked.Add(ref 可用字节, 文件.字节数);
                return new 磁盘清理删除结果 { 已删除 = true, 字节数 = 文件.字节数 };
            }
        }

        private static 测试后端 后端(long 可用GiB, int 文件数 = 0, long 每个字节 = GiB)
        {
            // For example 后端(4, 10) gives 4 GiB free and ten 1 GiB candidates named f0 to f9.
            var 结果 = new 测试后端 { 可用字节 = 可用GiB * GiB };
            for (int i = 0; i < 文件数; i++) 结果.候选.Add(new 磁盘清理候选文件 { 路径 = "f" + i, 字节数 = 每个字节 });
            return 结果;
        }

        internal static 磁盘清理进度 运行到结束(磁盘清理服务 服务, 磁盘清理请求 请求)
        {
            Assert.True(服务.尝试开始(请求));
            return 等到结束(服务);
        }

        private static 磁盘清理进度 等到结束(磁盘清理服务 服务)
        {
            // Polls every 50 ms for at most 600 rounds, about 30 seconds, treating no progress yet
            // as still running.
            for (int i = 0; i < 600 && (服务.最新进度 == null || 服务.最新进度.正在运行); i++) Thread.Sleep(50);
            Assert.False(服务.最新进度.正在运行);
            return 服务.最新进度;
        }

        [Fact]
        public void 自动清理按空间和盘大小决定()
        {
            // 5 GiB free on a 100 GiB disk needs no cleanup.
            using (var 服务 = new 磁盘清理服务(后端(5, 10)))
                Assert.Equal(磁盘清理停止原因.空间正常, 运行到结束(服务, 磁盘清理请求.自动请求("测试")).停止原因);

            var 小盘 = 后端(2, 10);
            小盘.总字节 = 60 * GiB;
            using (var 服务 = new 磁盘清理服务(小盘))
            {
                磁盘空间信息 询问 = null;
                var 已询问 = new ManualResetEventSlim();
                服务.自动清理需要选择 += 空间 => { 询问 = 空间; 已询问.Set(); };
                Assert.Equal(磁盘清理停止原因.等待用户选择, 运行到结束(服务, 磁盘清理请求.自动请求("测试")).停止原因);
                Assert.True(已询问.Wait(TimeSpan.FromSeconds(10)));
                Assert.Equal(60 * GiB, 询问.总字节);
                // Asking the user deletes nothing, so free space stays at 2 GiB.
                Assert.Equal(2 * GiB, 小盘.可用字节);
            }

            var 低 = 后端(4, 10);
            using (var 服务 = new 磁盘清理服务(低))
            {
                var 结果 = 运行到结束(服务, 磁盘清理请求.自动请求("测试"));
                Assert.Equal(磁盘清理停止原因.达到自动滞回阈值, 结果.停止原因);
                // Starting from 4 GiB, six 1 GiB deletions bring free space to 10 GiB, where the
                // automatic run stops.
                Assert.Equal(6, 结果.已删除文件数);
                Assert.Equal(10 * GiB, 低.可用字节);
            }

            // 界面订阅者同步回到界面线程、界面线程又读最新进度时，自动检查不能锁死。
            using (var 服务 = new 磁盘清理服务(后端(20)))
            {
                int 卡住次数 = 0;
                // Reads 最新进度 from another thread while the event handler is still running and
                // counts each read that takes over two seconds.
                服务.进度更新 += 进度 => { if (!System.Threading.Tasks.Task.Run(() => 服务.最新进度).Wait(TimeSpan.FromSeconds(2))) Interlocked.Increment(ref 卡住次数); };
                服务.启动();
                Assert.Equal(磁盘清理停止原因.空间正常, 等到结束(服务).停止原因);
                Assert.Equal(0, 卡住次数);
            }
        }

        [Fact]
        public void 同时只运行一个清理且请求停止结束为用户停止()
        {
            var 阻塞 = 后端(1, 3);
            // Resetting 放行 holds the first deletion inside the backend so the run stays active.
            阻塞.放行.Reset();
            using (var 服务 = new 磁盘清理服务(阻塞))
            {
                var 请求 = new 磁盘清理请求 { 模式 = 磁盘清理模式.最大清理, 触发原因 = "测试" };
                Assert.True(服务.尝试开始(请求));
                Assert.True(阻塞.已进入删除.Wait(TimeSpan.FromSeconds(10)));
                // While that run is active, a second start is refused.
                Assert.False(服务.尝试开始(请求));
                服务.请求停止();
                阻塞.放行.Set();
                for (int i = 0; i < 200 && 服务.最新进度.正在运行; i++) Thread.Sleep(50);
                Assert.Equal(磁盘清理停止原因.用户停止, 服务.最新进度.停止原因);
                // Only the deletion already in progress completes after the stop request.
                Assert.Equal(1, 服务.最新进度.已删除文件数);
            }
        }

        [Fact]
        public void 目标为零的按释放量请求被拒绝()
        {
            using (var 服务 = new 磁盘清理服务(后端(1, 1)))
                Assert.False(服务.尝试开始(new 磁盘清理请求 { 模式 = 磁盘清理模式.按释放量, 目标释放字节 = 0 }));
        }

        [Fact]
        public void 下一次三点()
        {
            var 今天 = new DateTime(2026, 12, 13);
            // 2.99 hours past midnight is before 03:00, so the result is 03:00 that same day.
            Assert.Equal(今天.AddHours(3), 磁盘清理策略.计算下一次三点(今天.AddHours(2.99)));
            // Exactly 03:00 is not treated as upcoming, so the next one is a day later.
            Assert.Equal(今天.AddDays(1).AddHours(3), 磁盘清理策略.计算下一次三点(今天.AddHours(3)));
        }

        [Fact]
        public void 已消失文件和非空目录分别计入跳过数()
        {
            string 目录 = Path.Combine(Path.GetTempPath(), "非空" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(目录);
            File.WriteAllText(Path.Combine(目录, "留下.txt"), "x");
            try
            {
                var 测试 = 后端(1);
                测试.候选.Add(new 磁盘清理候选文件 { 路径 = Path.Combine(目录, "已消失.tmp") });
                测试.候选.Add(new 磁盘清理候选文件 { 路径 = 目录, 是目录 = true });
                var 真实 = new 默认磁盘清理后端();
                // Deletion goes to the default backend with a null target, so the real filesystem
                // outcomes are counted.
                测试.删除 = 文件 => 真实.删除文件(null, 文件);
                using (var 服务 = new 磁盘清理服务(测试))
                {
                    var 结果 = 运行到结束(服务, new 磁盘清理请求 { 模式 = 磁盘清理模式.最大清理 });
                    // Both candidates count as failures, one as vanished and one as a non-empty
                    // directory, and neither is a blocking problem.
                    Assert.Equal(new[] { 2L, 1L, 1L }, new[] { 结果.失败文件数, 结果.消失跳过数, 结果.非空目录跳过数 });
                    Assert.Null(结果.首个阻断问题);
                }
            }
            finally { Directory.Delete(目录, true); }
        }
    }
}
