using System;

namespace windows
{
    /// <summary>
    /// 自动清理和手动清理的判定规则。自动清理低于 5 GiB 才开始，到 10 GiB 才停（滞回）。
    /// </summary>
    public static class 磁盘清理策略
    {
        private const long 自动触发阈值字节 = 5L << 30;
        /// <summary>
        /// Below 64 GiB in all, reaching 10 GiB free would take the user's own files, so the user
        /// is asked instead.
        /// </summary>
        private const long 小系统盘总字节 = 64L << 30;

        public static TimeSpan 自动清理窗口期 => TimeSpan.FromMinutes(10);

        public static bool 自动请求应触发(long 可用字节) => 可用字节 < 自动触发阈值字节;

        public static bool 自动清理需要用户选择(long 总字节) => 总字节 < 小系统盘总字节;

        public static bool 手动请求可执行(磁盘清理模式 模式, long 目标释放字节)
            => 模式 != 磁盘清理模式.按释放量 || 目标释放字节 > 0;

        public static bool 已达到定量目标(long 开始可用字节, long 当前可用字节, long 目标释放字节)
            => 当前可用字节 - 开始可用字节 >= 目标释放字节;

        public static DateTime 计算下一次三点(DateTime 现在)
        {
            DateTime 今天三点 = 现在.Date.AddHours(3);
            return 现在 < 今天三点 ? 今天三点 : 今天三点.AddDays(1);
        }
    }
}
