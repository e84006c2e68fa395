/*
 * Runs cleanup of the system drive in the background, one run at a time, in three modes:
 * automatic, by a requested amount to free, and maximum. A request passes a gate in 尝试开始, then 执行
 * runs on the thread pool. 执行 reads disk space, asks the backend for targets, and deletes
 * candidate files in batches. While it works it publishes cloned progress snapshots and checks
 * after each step whether the deadline, a cancellation or a mode goal says to stop. A one-shot
 * timer set for 03:00 local time, together with system time-change events, queues automatic
 * requests. WeChat cleanup goes to a lazily created service, and its events are forwarded tagged
 * with the current task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using windows.微信清理;

namespace windows
{
    /// <summary>
    /// 全应用共享的后台清盘内核。自动、按释放量和最大清理共用同一个并发闸门。
    /// </summary>
    public sealed class 磁盘清理服务 : IDisposable
    {
        /// <summary>
        /// 10L &lt;&lt; 30 is 10 × 2^30 = 10,737,418,240 bytes. An automatic run stops once free
        /// space reaches this value, and runs the Windows fallback only while free space is below
        /// it.
        /// </summary>
        private const long 自动目标阈值字节 = 10L << 30;
        private readonly I磁盘清理后端 后端;
        private readonly Lazy<I微信4清理服务> 微信清理服务;
        private readonly TimeSpan 时间预算;
        private readonly object 同步锁 = new object();
        private readonly object 微信任务同步锁 = new object();
        private Timer 调度器;
        /// <summary>
        /// When a run starts after a cancellation, this source is replaced with a fresh one.
        /// Dispose cancels it and then disposes it.
        /// </summary>
        private CancellationTokenSource 取消源 = new CancellationTokenSource();
        /// <summary>
        /// Holds the local date of the last scheduled check, so the timer and the time-change
        /// handler together run at most one scheduled check per date.
        /// </summary>
        private DateTime? 上次计划检查日期;
        private bool 已启动调度;
        private bool 已释放;
        private 磁盘清理进度 最新;
        /// <summary>
        /// 0 means idle and 1 means a system cleanup is running. 尝试开始 sets it with CompareExchange,
        /// and the finally block in 执行 resets it.
        /// </summary>
        private int 正在运行;
        private bool 自动清理启用字段 = true;
        private 磁盘清理任务 当前系统清理任务;
        private 微信清理任务 当前微信清理任务;
        public static 磁盘清理服务 默认实例 => 默认实例持有器.实例;

        public event Action<磁盘清理进度> 进度更新;
        public event Action<磁盘空间信息> 自动清理需要选择;

        public 磁盘清理服务()
            : this(new 默认磁盘清理后端(), () => new 微信4清理服务(), TimeSpan.FromMinutes(2))
        {
        }

        public 磁盘清理服务(I磁盘清理后端 后端)
            : this(后端, () => new 微信4清理服务(), TimeSpan.FromMinutes(2))
        {
        }

        public 磁盘清理服务(I磁盘清理后端 后端, TimeSpan 时间预算)
            : this(后端, () => new 微信4清理服务(), 时间预算)
        {
        }

        public 磁盘清理服务(I磁盘清理后端 后端, I微信4清理服务 微信清理服务, TimeSpan 时间预算)
            : this(后端, () => 微信清理服务, 时间预算)
        {
        }

        /// <summary>
        /// A negative budget is clamped to zero, which makes runs that use it reach their deadline
        /// at once. With ExecutionAndPublication the factory runs only once. An exception thrown
        /// inside it is cached by Lazy and rethrown on every later Value access.
        /// </summary>
        internal 磁盘清理服务(I磁盘清理后端 后端, Func<I微信4清理服务> 微信清理服务工厂, TimeSpan 时间预算)
        {
            this.后端 = 后端 ?? throw new ArgumentNullException(nameof(后端));
            if (微信清理服务工厂 == null) throw new ArgumentNullException(nameof(微信清理服务工厂));
            this.时间预算 = 时间预算 < TimeSpan.Zero ? TimeSpan.Zero : 时间预算;
            微信清理服务 = new Lazy<I微信4清理服务>(() =>
            {
                I微信4清理服务 清理服务 = 微信清理服务工厂();
                if (清理服务 == null) throw new InvalidOperationException("微信清理服务初始化失败");
                清理服务.扫描完成 += 转发微信扫描结果;
                清理服务.进度更新 += 转发微信清理进度;
                清理服务.清理完成 += 转发微信清理结果;
                return 清理服务;
            }, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public 磁盘空间信息 读取系统盘空间() => 后端.读取系统盘空间();

        public 微信4扫描结果 扫描微信(
            微信4清理级别 级别,
            Func<bool> 应停止 = null)
            => 微信清理服务.Value.扫描(级别, 应停止 ?? (() => false));

        public 微信清理任务 创建微信清理任务(微信4清理请求 请求)
        {
            if (请求 == null) throw new ArgumentNullException(nameof(请求));
            return new 微信清理任务(this, 请求);
        }

        public bool 尝试开始微信清理(微信4清理请求 请求)
            => 请求 != null && 尝试开始微信清理(创建微信清理任务(请求));

        public bool 尝试开始微信清理(微信清理任务 任务)
        {
            if (任务 == null || !ReferenceEquals(任务.所属服务, this)) return false;
            I微信4清理服务 清理服务;
            try
            {
                清理服务 = 微信清理服务.Value;
            }
            catch (Exception)
            {
                return false;
            }
            // The task is set before the start call, so progress raised during the start is
            // attributed to it. If the start is refused, the previous task is restored.
            lock (微信任务同步锁)
            {
                微信清理任务 原任务 = 当前微信清理任务;
                当前微信清理任务 = 任务;
                bool 已开始 = 清理服务.尝试开始(任务.请求);
                if (!已开始) 当前微信清理任务 = 原任务;
                return 已开始;
            }
        }

        public void 请求停止微信清理()
        {
            // Nothing happens unless the WeChat service already exists; stopping never creates it.
            if (微信清理服务.IsValueCreated) 微信清理服务.Value.请求停止();
        }

        public void 请求停止微信清理(微信清理任务 任务)
        {
            if (任务 == null) return;
            lock (微信任务同步锁)
            {
                // A task that has already finished, or has been replaced, gets no stop request.
                if (ReferenceEquals(当前微信清理任务, 任务) && 微信清理服务.IsValueCreated)
                    微信清理服务.Value.请求停止();
            }
        }

        public event Action<微信4扫描结果> 微信扫描完成;
        public event Action<微信4清理进度> 微信清理进度更新;
        public event Action<微信4清理结果> 微信清理完成;
        public event Action<微信清理任务, 微信4清理进度> 微信任务进度更新;
        public event Action<微信清理任务, 微信4清理结果> 微信任务完成;

        private void 转发微信扫描结果(微信4扫描结果 结果)
        {
            // 事件订阅方的异常属于宿主边界问题，不能反过来破坏已经完成的扫描或清理事务。
            try { 微信扫描完成?.Invoke(结果); } catch { }
        }
        /// <summary>
        /// The task is read under the lock, but the handlers run outside it. Each handler is
        /// wrapped on its own, so an exception from one still lets the other run.
        /// </summary>
        private void 转发微信清理进度(微信4清理进度 进度)
        {
            微信清理任务 任务;
            lock (微信任务同步锁) { 任务 = 当前微信清理任务; }
            try { if (任务 != null) 微信任务进度更新?.Invoke(任务, 进度); } catch { }
            try { 微信清理进度更新?.Invoke(进度); } catch { }
        }
        private void 转发微信清理结果(微信4清理结果 结果)
        {
            微信清理任务 任务;
            lock (微信任务同步锁)
            {
                任务 = 当前微信清理任务;
                // The finished task is cleared, so later stop requests for it are ignored.
                if (任务 != null) 当前微信清理任务 = null;
            }
            try { if (任务 != null) 微信任务完成?.Invoke(任务, 结果); } catch { }
            try { 微信清理完成?.Invoke(结果); } catch { }
        }

        public event Action<磁盘清理任务, 磁盘清理进度> 系统清理任务进度更新;
        /// <summary>
        /// Returns a clone so callers cannot change the stored snapshot. The value is null before
        /// the first publish.
        /// </summary>
        public 磁盘清理进度 最新进度 { get { lock (同步锁) return 最新 == null ? null : 最新.克隆(); } }
        public bool 自动清理已启用
        {
            get { lock (同步锁) return !已释放 && 自动清理启用字段; }
            set
            {
                bool 应立即检查;
                lock (同步锁)
                {
                    // Does nothing after Dispose or when the value is unchanged. An immediate
                    // check is queued only if the scheduler was started.
                    if (已释放 || 自动清理启用字段 == value) return;
                    自动清理启用字段 = value;
                    应立即检查 = value && 已启动调度;
                    if (!value)
                    {
                        调度器?.Change(Timeout.Infinite, Timeout.Infinite);
                        // Disabling cancels a running run only if it is automatic; manual runs
                        // keep going.
                        if (当前系统清理任务?.请求.模式 == 磁盘清理模式.自动) 取消源.Cancel();
                    }
                }
                if (应立即检查)
                {
                    提交自动检查("用户启用自动清理");
                    安排下一次检查();
                }
            }
        }

        public void 启动()
        {
            // 第一次检查和每日计划都放到后台执行，不阻塞 WinForms 启动。
            lock (同步锁)
            {
                if (已释放 || 已启动调度) return;
                已启动调度 = true;
                // The timer is created disarmed. 安排下一次检查 arms it as a one-shot timer and re-arms
                // it after each fire.
                调度器 = new Timer(_ => 到点检查("每日凌晨3点"), null, Timeout.Infinite, Timeout.Infinite);
                try { SystemEvents.TimeChanged += 系统时间已变化; } catch { }
            }
            提交自动检查("软件启动");
            安排下一次检查();
        }

        private void 提交自动检查(string 触发原因)
        {
            if (!自动清理已启用) return;
            // The conditions are rechecked on the pool thread because Dispose or disabling may
            // happen between queuing and running; the start runs outside the lock, so progress
            // subscribers are not called while it is held.
            ThreadPool.QueueUserWorkItem(_ => { try { lock (同步锁) { if (已释放 || !已启动调度 || !自动清理启用字段) return; } 尝试开始(磁盘清理请求.自动请求(触发原因)); } catch { } });
        }

        public void 停止自动调度()
        {
            lock (同步锁)
            {
                if (已释放) return;
                已启动调度 = false;
                // The property setter takes the same lock again, which Monitor allows. Because
                // 已启动调度 is already false, the setter queues no check, though it still cancels a
                // running automatic run.
                自动清理已启用 = false;
                调度器?.Dispose();
                调度器 = null;
                try { SystemEvents.TimeChanged -= 系统时间已变化; } catch { }
            }
        }

        public bool 尝试开始(磁盘清理请求 请求)
            => 请求 != null && 尝试开始(创建系统清理任务(请求));

        public 磁盘清理任务 创建系统清理任务(磁盘清理请求 请求)
        {
            if (请求 == null) throw new ArgumentNullException(nameof(请求));
            return new 磁盘清理任务(this, 请求);
        }

        public bool 尝试开始(磁盘清理任务 任务)
        {
            if (任务 == null || !ReferenceEquals(任务.所属服务, this)) return false;
            磁盘清理请求 请求 = 任务.请求;
            if (请求.模式 == 磁盘清理模式.按释放量
                && !磁盘清理策略.手动请求可执行(请求.模式, 请求.目标释放字节)) return false;
            lock (同步锁)
            {
                if (已释放 || (请求.模式 == 磁盘清理模式.自动 && !自动清理已启用)) return false;
            }
            // This flag is the only gate for system runs. Any mode is refused while another run is
            // active, and a refusal returns false without queuing anything.
            if (Interlocked.CompareExchange(ref 正在运行, 1, 0) != 0) return false;
            lock (同步锁)
            {
                // A source cancelled by an earlier stop would end the new run at once, so it is
                // replaced. A source that was never cancelled is reused.
                if (取消源.IsCancellationRequested) { 取消源.Dispose(); 取消源 = new CancellationTokenSource(); }
                当前系统清理任务 = 任务;
            }
            var 开始进度 = new 磁盘清理进度
            {
                模式 = 请求.模式,
                触发原因 = 请求.触发原因,
                当前阶段 = "准备中",
                正在运行 = true,
                停止原因 = 磁盘清理停止原因.未开始
            };
            // The 准备中 snapshot is published on the caller's thread, so subscribers see the run
            // start before this method returns.
            发布(任务, 开始进度);
            ThreadPool.QueueUserWorkItem(_ => 执行(任务));
            return true;
        }

        public void 请求停止()
        {
            try { 取消源.Cancel(); } catch (ObjectDisposedException) { }
        }
        public void 请求停止(磁盘清理任务 任务)
        {
            if (任务 == null) return;
            lock (同步锁)
            {
                if (!ReferenceEquals(当前系统清理任务, 任务)) return;
                try { 取消源.Cancel(); } catch (ObjectDisposedException) { }
            }
        }

        private void 执行(磁盘清理任务 任务)
        {
            磁盘清理请求 请求 = 任务.请求;
            // Starts from a clone of the last published snapshot, which is normally the 准备中 one
            // published by 尝试开始.
            磁盘清理进度 结果 = 最新进度 ?? new 磁盘清理进度 { 模式 = 请求.模式 };
            try
            {
                CancellationToken token;
                lock (同步锁) { token = 取消源.Token; }
                if (请求.模式 == 磁盘清理模式.自动 && !自动清理已启用) { 完成(任务, 结果, 磁盘清理停止原因.自动清理已关闭); return; }
                // Automatic runs use the policy window; the other modes use the constructor
                // budget. For example, a 2-minute budget starting at 10:00:00 UTC gives a deadline
                // of 10:02:00.
                TimeSpan 执行预算 = 请求.模式 == 磁盘清理模式.自动 ? 磁盘清理策略.自动清理窗口期 : 时间预算;
                DateTime 截止时间Utc = DateTime.UtcNow.Add(执行预算);
                var 空间 = 后端.读取系统盘空间();
                结果.系统盘根目录 = 空间.根目录; 结果.总字节 = 空间.总字节; 结果.空间已读取 = true; 结果.开始可用字节 = 空间.可用字节; 结果.当前可用字节 = 空间.可用字节;
                if (请求.模式 == 磁盘清理模式.自动 && !磁盘清理策略.自动请求应触发(空间.可用字节)) { 完成(任务, 结果, 磁盘清理停止原因.空间正常); return; }
                // The run is completed as 等待用户选择 before the event is raised. The event is raised
                // only if automatic cleanup is still enabled and no cancellation is pending.
                if (请求.模式 == 磁盘清理模式.自动 && 磁盘清理策略.自动清理需要用户选择(空间.总字节))
                {
                    完成(任务, 结果, 磁盘清理停止原因.等待用户选择);
                    if (自动清理已启用 && !token.IsCancellationRequested)
                    {
                        try { 自动清理需要选择?.Invoke(空间); } catch { }
                    }
                    return;
                }
                bool 最大 = 请求.模式 == 磁盘清理模式.最大清理;
                var 兜底 = 后端 as I磁盘清理系统兜底;
                // The recycle bin is emptied first, only in maximum mode and only when the backend
                // implements the fallback interface.
                if (请求.模式 == 磁盘清理模式.最大清理 && DateTime.UtcNow < 截止时间Utc && 兜底 != null)
                {
                    兜底.清空回收站(空间.根目录);
                    更新空间(结果);
                }
                结果.当前阶段 = "扫描清理目标"; 发布(任务, 结果);
                // Discovery is skipped if the run should already stop. A null target list is
                // treated as empty.
                IReadOnlyList<磁盘清理目标> 目标集 = 应停止(请求, 结果, 截止时间Utc) ? new List<磁盘清理目标>() : 后端.发现目标(最大) ?? new List<磁盘清理目标>();
                if (请求.排除微信数据 || 请求.模式 == 磁盘清理模式.自动)
                {
                    // Automatic runs always leave out WeChat targets. Null targets are kept, and
                    // the loop only reports them as skipped.
                    目标集 = 目标集.Where(目标 => 目标 == null || !目标.是微信数据).ToList();
                }
                foreach (var 目标 in 目标集)
                {
                    if (应停止(请求, 结果, 截止时间Utc)) break;
                    结果.当前处理路径 = null;
                    结果.当前阶段 = (目标 == null ? "跳过无效目标" : "清理" + 目标.名称);
                    发布(任务, 结果);
                    // Backend capabilities are tried in this order: paged with browse progress,
                    // then paged, then cancellable, then the plain enumeration.
                    var 可取消后端 = 后端 as I磁盘清理可取消枚举后端;
                    var 分页后端 = 后端 as I磁盘清理分页枚举后端;
                    var 进度后端 = 后端 as I磁盘清理扫描进度后端;
                    // Holds every path tried for this target. Paged backends receive it so each
                    // round can return files not tried before.
                    var 本地已删路径 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    int 批量 = 目标 != null && 目标.删除空目录 ? 1000 : 200;
                    bool 还有新内容;
                    do
                    {
                        if (应停止(请求, 结果, 截止时间Utc)) break;
                        DateTime 上次浏览进度Utc = DateTime.MinValue;
                        Action<string> 报告浏览进度 = 路径 =>
                        {
                            DateTime 现在 = DateTime.UtcNow;
                            // Browse progress is published at most once every 100 ms within a
                            // round.
                            if (现在 - 上次浏览进度Utc < TimeSpan.FromMilliseconds(100)) return;
                            上次浏览进度Utc = 现在;
                            结果.当前阶段 = "正在浏览" + (目标 == null ? "清理目标" : 目标.名称);
                            结果.当前处理路径 = 路径;
                            发布(任务, 结果);
                        };
                        var 候选文件 = 进度后端 != null
                            ? 进度后端.枚举可删除文件(目标, 最大, DateTime.UtcNow, 批量,
                                () => 应停止(请求, 结果, 截止时间Utc), 本地已删路径, 报告浏览进度)
                            : 分页后端 != null
                                ? 分页后端.枚举可删除文件(目标, 最大, DateTime.UtcNow, 批量,
                                    () => 应停止(请求, 结果, 截止时间Utc), 本地已删路径)
                                : 可取消后端 == null
                                    ? 后端.枚举可删除文件(目标, 最大, DateTime.UtcNow)
                                    : 可取消后端.枚举可删除文件(目标, 最大, DateTime.UtcNow, 批量,
                                        () => 应停止(请求, 结果, 截止时间Utc));
                        候选文件 = 候选文件 ?? new List<磁盘清理候选文件>();
                        // A full batch suggests more files remain. With a batch of 200, getting
                        // 200 back allows another round, while getting 150 makes this the last
                        // round.
                        还有新内容 = 候选文件.Count >= 批量;
                        long 删除前计数 = 结果.已删除文件数 + 结果.已删除目录数;
                        int 本轮新增排除数 = 0;
                        foreach (var 文件 in 候选文件)
                        {
                            if (应停止(请求, 结果, 截止时间Utc)) break;
                            if (文件 == null || string.IsNullOrWhiteSpace(文件.路径)) continue;
                            结果.当前阶段 = (目标 == null ? "正在清理" : "正在清理" + 目标.名称);
                            结果.当前处理路径 = 文件.路径;
                            发布(任务, 结果);
                            if (本地已删路径.Add(文件.路径)) 本轮新增排除数++;
                            if (文件.是目录) 结果.已检查目录数++; else 结果.已检查文件数++;
                            var 删除结果 = 后端.删除文件(目标, 文件);
                            if (删除结果 != null && 删除结果.已删除)
                            {
                                if (文件.是目录) 结果.已删除目录数++; else 结果.已删除文件数++;
                                结果.已删除逻辑字节数 += Math.Max(0L, 删除结果.字节数);
                            }
                            else
                            {
                                结果.失败文件数++;
                                // Known failure kinds each increase a skip counter. Any other kind
                                // records only the first blocking problem and its error code.
                                switch (删除结果?.问题分类 ?? 磁盘清理文件问题.未分类)
                                {
                                    case 磁盘清理文件问题.文件占用: 结果.占用跳过数++; break;
                                    case 磁盘清理文件问题.访问受限: 结果.权限跳过数++; break;
                                    case 磁盘清理文件问题.已不存在: 结果.消失跳过数++; break;
                                    case 磁盘清理文件问题.目录非空: 结果.非空目录跳过数++; break;
                                    default:
                                        if (!结果.首个阻断问题.HasValue)
                                        {
                                            结果.首个阻断问题 = 删除结果?.问题分类 ?? 磁盘清理文件问题.未分类;
                                            结果.首个阻断错误码 = 删除结果?.错误码;
                                        }
                                        break;
                                }
                            }
                            // Space is re-read after every file, so the checks in 应停止 against the
                            // 10 GiB threshold or the target amount see current free space.
                            更新空间(结果);
                            发布(任务, 结果);
                        }
                        // Non-paged backends do not exclude earlier paths, so a round that deleted
                        // nothing would return the same files again. For any backend, a round with
                        // no newly seen paths also ends the loop.
                        if (分页后端 == null && 结果.已删除文件数 + 结果.已删除目录数 == 删除前计数) 还有新内容 = false;
                        if (本轮新增排除数 == 0) 还有新内容 = false;
                    } while (还有新内容 && !应停止(请求, 结果, 截止时间Utc));
                }
                // Maximum mode always runs the fallback. Automatic mode runs it while free space
                // is under 10 GiB, and amount mode while the target has not been reached.
                bool 应运行系统兜底 = 请求.模式 == 磁盘清理模式.最大清理
                    || (请求.模式 == 磁盘清理模式.自动 && 结果.当前可用字节 < 自动目标阈值字节)
                    || (请求.模式 == 磁盘清理模式.按释放量 && !磁盘清理策略.已达到定量目标(结果.开始可用字节, 结果.当前可用字节, 请求.目标释放字节));
                if (应运行系统兜底
                    && 兜底 != null && DateTime.UtcNow < 截止时间Utc && !token.IsCancellationRequested && (请求.模式 != 磁盘清理模式.自动 || 自动清理已启用))
                {
                    结果.当前阶段 = "运行 Windows 磁盘清理"; 发布(任务, 结果);
                    // The time left until the deadline is passed to the fallback as its budget.
                    try { 兜底.运行Windows磁盘清理(空间.根目录, 截止时间Utc - DateTime.UtcNow); }
                    catch (Exception 异常) { 记录清理错误(结果, 异常); }
                    更新空间(结果);
                    // Component cleanup starts only while free space is still under 1L << 30 =
                    // 1,073,741,824 bytes, and only if it is not skipped or cancelled, automatic
                    // cleanup is not disabled, and the deadline has not passed.
                    if (!请求.跳过Windows组件清理 && 结果.当前可用字节 < 1L << 30 && !token.IsCancellationRequested && (请求.模式 != 磁盘清理模式.自动 || 自动清理已启用) && DateTime.UtcNow < 截止时间Utc) { 结果.当前阶段 = "启动 Windows 组件清理"; 发布(任务, 结果); try { 兜底.启动Windows组件清理(); } catch (Exception 异常) { 记录清理错误(结果, 异常); } }
                }
                更新空间(结果);
                // Stop reasons are checked in a fixed order: the deadline first, then
                // cancellation, then the mode goals, and otherwise candidates exhausted. A run
                // that was cancelled after its deadline therefore reports the time budget.
                if (DateTime.UtcNow >= 截止时间Utc) 完成(任务, 结果, 磁盘清理停止原因.时间预算);
                else if (token.IsCancellationRequested) 完成(任务, 结果, 磁盘清理停止原因.用户停止);
                else if (请求.模式 == 磁盘清理模式.自动 && 结果.当前可用字节 >= 自动目标阈值字节) 完成(任务, 结果, 磁盘清理停止原因.达到自动滞回阈值);
                else if (请求.模式 == 磁盘清理模式.按释放量 && 磁盘清理策略.已达到定量目标(
                    结果.开始可用字节, 结果.当前可用字节, 请求.目标释放字节)) 完成(任务, 结果,
                    磁盘清理停止原因.达到目标);
                else 完成(任务, 结果, 磁盘清理停止原因.候选耗尽);
            }
            catch (Exception 异常) { 记录清理错误(结果, 异常); 完成(任务, 结果, 磁盘清理停止原因.异常); }
            finally
            {
                // The current task is cleared only if it is still this task. It is cleared and the
                // gate reopened under the lock, so a stop request never sees a finished run as
                // current.
                lock (同步锁)
                {
                    if (ReferenceEquals(当前系统清理任务, 任务)) 当前系统清理任务 = null;
                    Interlocked.Exchange(ref 正在运行, 0);
                }
            }
        }
        private bool 应停止(磁盘清理请求 请求, 磁盘清理进度 结果, DateTime 截止时间Utc)
        {
            if (DateTime.UtcNow >= 截止时间Utc) return true;
            lock (同步锁) { if (取消源.IsCancellationRequested) return true; }
            // Automatic runs stop when disabled or when free space reaches 10 GiB. Amount runs
            // stop when the target is reached. Maximum runs stop only at the deadline or on
            // cancellation.
            if (请求.模式 == 磁盘清理模式.自动) return !自动清理已启用 || 结果.当前可用字节 >= 自动目标阈值字节;
            return 请求.模式 == 磁盘清理模式.按释放量
                && 磁盘清理策略.已达到定量目标(
                    结果.开始可用字节, 结果.当前可用字节, 请求.目标释放字节);
        }
        private void 更新空间(磁盘清理进度 结果)
        {
            try
            {
                var 空间 = 后端.读取系统盘空间();
                结果.当前可用字节 = 空间 == null ? 结果.当前可用字节 : 空间.可用字节;
                // A null reading keeps the last value. Freed bytes never go below zero, even if
                // free space fell during the run.
                结果.实际释放字节数 = Math.Max(0L, 结果.当前可用字节 - 结果.开始可用字节);
            }
            catch (Exception 异常)
            {
                // Only the first space-reading failure is recorded, so a later one cannot
                // overwrite an earlier error.
                if (string.IsNullOrWhiteSpace(结果.错误)) 记录清理错误(结果, 异常);
            }
        }

        private static void 记录清理错误(磁盘清理进度 结果, Exception 异常)
        {
            结果.错误 = 异常.Message;
            // Entries keep the two fallback stage names and label every other stage as file
            // cleanup. Each new entry is appended after a blank line.
            string 阶段 = 结果.当前阶段 == "运行 Windows 磁盘清理" || 结果.当前阶段 == "启动 Windows 组件清理"
                ? 结果.当前阶段 : "系统文件清理";
            string 诊断 = "时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz") + "\r\n"
                + "清理阶段：" + 阶段 + "\r\n" + 清理异常诊断.格式化异常(异常);
            结果.错误详情 = string.IsNullOrEmpty(结果.错误详情) ? 诊断 : 结果.错误详情 + "\r\n\r\n" + 诊断;
        }

        /// <summary>
        /// The final snapshot clears the path, refreshes space and is published with 正在运行 set to
        /// false.
        /// </summary>
        private void 完成(磁盘清理任务 任务, 磁盘清理进度 结果, 磁盘清理停止原因 原因)
        { 结果.停止原因 = 原因; 结果.正在运行 = false; 结果.当前处理路径 = null; 更新空间(结果); 发布(任务, 结果); }
        /// <summary>
        /// The stored snapshot and each subscriber get separate clones. Subscribers run outside the
        /// lock, and their exceptions are swallowed.
        /// </summary>
        private void 发布(磁盘清理任务 任务, 磁盘清理进度 进度)
        { lock (同步锁) 最新 = 进度.克隆(); try { 系统清理任务进度更新?.Invoke(任务, 进度.克隆()); } catch { } try { 进度更新?.Invoke(进度.克隆()); } catch { } }

        /// <summary>自动调度使用本机本地时钟。</summary>
        private void 到点检查(string 触发原因 = "每日凌晨3点")
        {
            // Due only at or after 03:00 local time on a date not yet checked. A fire at 02:59
            // does nothing; one at 03:00:01 runs and records the date, so a second fire that day
            // is skipped. The timer is re-armed in every case.
            DateTime 现在 = DateTime.Now;
            bool 应检查;
            lock (同步锁)
            {
                应检查 = !已释放 && 已启动调度 && 自动清理启用字段
                         && 现在 >= 现在.Date.AddHours(3) && 上次计划检查日期 != 现在.Date;
                if (应检查) 上次计划检查日期 = 现在.Date;
            }
            if (应检查)
            {
                try { 提交自动检查(触发原因); } catch { }
            }
            安排下一次检查();
        }

        /// <summary>
        /// 系统时间跳过 03:00 时，把计划器追回已到点的状态。
        /// </summary>
        private void 系统时间已变化(object sender, EventArgs e)
        {
            DateTime 现在 = DateTime.Now;
            lock (同步锁) { if (已释放 || !已启动调度) return; }
            // After 03:00, the check goes through 到点检查, which still allows only one check per
            // date; before 03:00 the timer is only re-armed.
            if (现在 >= 现在.Date.AddHours(3)) 到点检查("系统时间变化后补检查");
            else 安排下一次检查();
        }

        private void 安排下一次检查()
        {
            lock (同步锁)
            {
                if (已释放 || !已启动调度 || !自动清理启用字段 || 调度器 == null) return;
                TimeSpan 等待 = 磁盘清理策略.计算下一次三点(DateTime.Now) - DateTime.Now;
                // The wait is at least one second, so the timer never fires at once and is never
                // given a negative due time.
                if (等待 < TimeSpan.FromSeconds(1)) 等待 = TimeSpan.FromSeconds(1);
                调度器.Change(等待, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Cancels any running run and detaches the time-change handler. It unhooks and disposes
        /// the WeChat service only if it was created. After this, 请求停止 meets a disposed source and
        /// catches ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            lock (同步锁)
            {
                if (已释放) return;
                已释放 = true;
                try { 取消源.Cancel(); } catch { }
                try { SystemEvents.TimeChanged -= 系统时间已变化; } catch { }
                if (微信清理服务.IsValueCreated)
                {
                    var 服务 = 微信清理服务.Value;
                    服务.扫描完成 -= 转发微信扫描结果;
                    服务.进度更新 -= 转发微信清理进度;
                    服务.清理完成 -= 转发微信清理结果;
                    (服务 as IDisposable)?.Dispose();
                }
                取消源.Dispose(); 调度器?.Dispose(); 调度器 = null;
            }
        }

        /// <summary>使用类型初始化完成懒加载。</summary>
        private static class 默认实例持有器
        {
            /// <summary>
            /// Built with the default backend, a new 微信4清理服务 created on first use, and a two-minute
            /// budget.
            /// </summary>
            internal static readonly 磁盘清理服务 实例 = new 磁盘清理服务();
        }
    }
}
