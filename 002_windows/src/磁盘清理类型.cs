/*
 * Declares the data passed between the cleanup service, its backends and the window: modes, stop
 * reasons, problem kinds, requests, progress snapshots, targets, candidates and delete results. It
 * also declares a chain of backend interfaces in which each level adds parameters to candidate
 * listing. 默认磁盘清理后端 implements the whole chain, and its shorter overloads fill in defaults.
 */
using System;
using System.Collections.Generic;
using windows.微信清理;

namespace windows
{
    public enum 磁盘清理模式 { 自动, 按释放量, 最大清理 }

    /// <summary>
    /// Why a run ended or never began; 未开始 is the default value.
    /// </summary>
    public enum 磁盘清理停止原因 { 未开始, 空间正常, 等待用户选择, 自动清理已关闭, 达到自动滞回阈值, 达到目标, 候选耗尽, 时间预算, 用户停止, 异常 }

    /// <summary>
    /// Why a candidate was not deleted; 未分类 is also the default on a successful delete result.
    /// </summary>
    public enum 磁盘清理文件问题 { 未分类, 文件占用, 访问受限, 已不存在, 目录非空 }

    public sealed class 磁盘空间信息
    {
        public string 根目录 { get; set; }
        public long 总字节 { get; set; }
        public long 可用字节 { get; set; }
    }

    public sealed class 磁盘清理请求
    {
        public 磁盘清理模式 模式 { get; set; }
        public string 触发原因 { get; set; }
        public long 目标释放字节 { get; set; }
        public bool 排除微信数据 { get; set; }
        public bool 跳过Windows组件清理 { get; set; }

        /// <summary>
        /// Automatic requests carry no target, so the target stays 0 and both skip flags stay
        /// false.
        /// </summary>
        public static 磁盘清理请求 自动请求(string 触发原因)
            => new 磁盘清理请求 { 模式 = 磁盘清理模式.自动, 触发原因 = 触发原因 };
    }

    public sealed class 磁盘清理任务
    {
        internal 磁盘清理任务(磁盘清理服务 服务, 磁盘清理请求 请求)
        {
            所属服务 = 服务;
            this.请求 = 请求;
        }

        public 磁盘清理服务 所属服务 { get; }
        public 磁盘清理请求 请求 { get; }
    }

    public sealed class 微信清理任务
    {
        internal 微信清理任务(磁盘清理服务 服务, 微信4清理请求 请求)
        {
            所属服务 = 服务;
            this.请求 = 请求;
        }

        public 磁盘清理服务 所属服务 { get; }
        public 微信4清理请求 请求 { get; }
    }

    public sealed class 磁盘清理进度
    {
        public 磁盘清理模式 模式 { get; set; }
        public string 触发原因 { get; set; }
        public string 当前阶段 { get; set; }
        public string 当前处理路径 { get; set; }
        public bool 正在运行 { get; set; }
        public 磁盘清理停止原因 停止原因 { get; set; }
        public string 系统盘根目录 { get; set; }
        public long 总字节 { get; set; }
        public bool 空间已读取 { get; set; }
        public long 开始可用字节 { get; set; }
        public long 当前可用字节 { get; set; }
        public long 实际释放字节数 { get; set; }
        public long 已检查文件数 { get; set; }
        public long 已检查目录数 { get; set; }
        public long 已删除文件数 { get; set; }
        public long 已删除目录数 { get; set; }
        public long 已删除逻辑字节数 { get; set; }
        public long 失败文件数 { get; set; }
        public long 占用跳过数 { get; set; }
        public long 权限跳过数 { get; set; }
        public long 消失跳过数 { get; set; }
        public long 非空目录跳过数 { get; set; }
        public 磁盘清理文件问题? 首个阻断问题 { get; set; }
        public int? 首个阻断错误码 { get; set; }
        public string 错误 { get; set; }
        public string 错误详情 { get; set; }

        /// <summary>
        /// Shallow copy; every member is a value type or string, so the copy shares no mutable
        /// state with the original.
        /// </summary>
        public 磁盘清理进度 克隆() => (磁盘清理进度)MemberwiseClone();
    }

    public sealed class 磁盘清理目标
    {
        public string 名称 { get; set; }
        public string 路径 { get; set; }
        public bool 是微信数据 { get; set; }
        /// <summary>
        /// Lets the backend also list folders that will be empty once their contents are gone.
        /// </summary>
        public bool 删除空目录 { get; set; }
    }

    public sealed class 磁盘清理候选文件
    {
        public string 路径 { get; set; }
        public bool 是目录 { get; set; }
        /// <summary>
        /// Zero for folder candidates, which the backend lists without a size.
        /// </summary>
        public long 字节数 { get; set; }
    }

    public sealed class 磁盘清理删除结果
    {
        public bool 已删除 { get; set; }
        /// <summary>
        /// Bytes freed; zero for folders and for failures, which carry 问题分类 and 错误码 instead.
        /// </summary>
        public long 字节数 { get; set; }
        public 磁盘清理文件问题 问题分类 { get; set; }
        public int? 错误码 { get; set; }
    }

    public interface I磁盘清理后端
    {
        磁盘空间信息 读取系统盘空间();
        IReadOnlyList<磁盘清理目标> 发现目标(bool 最大清理);
        IReadOnlyList<磁盘清理候选文件> 枚举可删除文件(磁盘清理目标 目标, bool 最大清理, DateTime 现在Utc);
        磁盘清理删除结果 删除文件(磁盘清理目标 目标, 磁盘清理候选文件 文件);
    }

    public interface I磁盘清理可取消枚举后端 : I磁盘清理后端
    {
        /// <summary>
        /// Adds a cap on the number of candidates and a stop callback checked during the walk.
        /// </summary>
        IReadOnlyList<磁盘清理候选文件> 枚举可删除文件(磁盘清理目标 目标, bool 最大清理, DateTime 现在Utc,
            int 最多数量, Func<bool> 应停止);
    }

    public interface I磁盘清理分页枚举后端 : I磁盘清理可取消枚举后端
    {
        /// <summary>
        /// Paths in this set are skipped during the walk.
        /// </summary>
        IReadOnlyList<磁盘清理候选文件> 枚举可删除文件(磁盘清理目标 目标, bool 最大清理, DateTime 现在Utc,
            int 最多数量, Func<bool> 应停止, ISet<string> 已排除路径);
    }

    public interface I磁盘清理扫描进度后端 : I磁盘清理分页枚举后端
    {
        /// <summary>
        /// Receives each folder path as the walk enters it.
        /// </summary>
        IReadOnlyList<磁盘清理候选文件> 枚举可删除文件(磁盘清理目标 目标, bool 最大清理, DateTime 现在Utc,
            int 最多数量, Func<bool> 应停止, ISet<string> 已排除路径, Action<string> 报告浏览进度);
    }

    /// <summary>
    /// Fallback actions outside per-file deletion: recycle bin, cleanmgr and component cleanup.
    /// </summary>
    public interface I磁盘清理系统兜底
    {
        void 清空回收站(string 根目录);
        void 运行Windows磁盘清理(string 根目录, TimeSpan 最长等待);
        void 启动Windows组件清理();
    }
}
