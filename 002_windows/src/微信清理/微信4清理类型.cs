/*
 * Plain data types and the service interface for WeChat 4 cleanup: a request picks a level,
 * progress carries running totals, and results carry the final counts of a scan or cleanup.
 */
using System;

namespace windows.微信清理
{
    /// <summary>
    /// 缓存 is the enum's default value and the first item in the window's level combo box.
    /// </summary>
    public enum 微信4清理级别 { 缓存, 深度 }

    public sealed class 微信4清理请求
    {
        public 微信4清理级别 级别 { get; set; }
    }

    public sealed class 微信4扫描结果
    {
        public 微信4清理级别 级别 { get; set; }
        public long 文件数 { get; set; }
        public long 总字节数 { get; set; }
        public bool 已停止 { get; set; }
    }

    public sealed class 微信4清理进度
    {
        public 微信4清理级别 级别 { get; set; }
        public long 已删除文件数 { get; set; }
        public long 已释放字节数 { get; set; }
        public long 失败文件数 { get; set; }
        public string 当前路径 { get; set; }
    }

    public sealed class 微信4清理结果
    {
        public 微信4清理级别 级别 { get; set; }
        public long 已删除文件数 { get; set; }
        public long 已释放字节数 { get; set; }
        public long 失败文件数 { get; set; }
        public bool 已停止 { get; set; }
    }

    public interface I微信4清理服务
    {
        event Action<微信4扫描结果> 扫描完成;
        event Action<微信4清理进度> 进度更新;
        event Action<微信4清理结果> 清理完成;
        微信4扫描结果 扫描(微信4清理级别 级别, Func<bool> 应停止);
        bool 尝试开始(微信4清理请求 请求);
        void 请求停止();
    }
}
