/*
 * Builds the main window and wires it to the cleanup service. Buttons turn the form's settings
 * into requests for the service. Service events are marshalled back to the UI thread with
 * BeginInvoke. Per-file progress passes through two pending slots, so at most one refresh of each
 * kind is queued at a time. Handlers are removed when the form closes, so the service stops
 * calling into it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using windows.微信清理;

namespace windows
{
    /// <summary>
    /// 主窗口：系统盘空间、自动清理开关、按释放量和最大清理、清理进度，以及微信 4 的扫描和清理。
    /// </summary>
    public sealed class 主窗体 : Form
    {
        private readonly 磁盘清理服务 服务;
        private readonly Label 系统盘 = new Label { AutoSize = true };
        private readonly CheckBox 自动清理 = new CheckBox { Text = "自动清理", AutoSize = true };
        /// <summary>
        /// Gigabytes to free; 开始 turns this into bytes, and the default minimum of 0 lets the user
        /// enter zero.
        /// </summary>
        private readonly NumericUpDown 目标释放 = new NumericUpDown { Maximum = 100000, Value = 1, Width = 80 };
        private readonly CheckBox 排除微信数据 = new CheckBox { Text = "排除微信数据", AutoSize = true };
        private readonly CheckBox 跳过Windows组件清理 = new CheckBox { Text = "跳过 Windows 组件清理", AutoSize = true };
        private readonly TextBox 清理进度 = new TextBox
        { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly ComboBox 微信级别 = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label 微信状态 = new Label { AutoSize = true };
        /// <summary>
        /// Latest progress not yet shown, or null when no refresh is queued; service callbacks and
        /// the UI thread swap it with Interlocked.
        /// </summary>
        private 磁盘清理进度 待显示进度;
        private 微信4清理进度 待显示微信进度;

        public 主窗体(磁盘清理服务 服务)
        {
            this.服务 = 服务;
            Text = "系统盘清理";
            ClientSize = new Size(760, 520);
            // Items follow enum declaration order, so index 0 selects the first level.
            微信级别.Items.AddRange(Enum.GetValues(typeof(微信4清理级别)).Cast<object>().ToArray());
            微信级别.SelectedIndex = 0;
            自动清理.Checked = 服务.自动清理已启用;
            自动清理.CheckedChanged += (s, e) => 服务.自动清理已启用 = 自动清理.Checked;

            // The stop buttons call the service directly; they are kept in variables because they
            // also end flow rows below.
            Button 停止清理 = 按钮("停止清理", 服务.请求停止), 停止微信清理 = 按钮("停止微信清理", 服务.请求停止微信清理);
            var 面板 = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            面板.Controls.AddRange(new Control[]
            {
                系统盘, 自动清理,
                new Label { Text = "目标释放 (GB)", AutoSize = true }, 目标释放,
                按钮("按释放量清理", () => 开始(磁盘清理模式.按释放量, "用户手动")),
                按钮("最大清理", () => 开始(磁盘清理模式.最大清理, "用户手动")),
                停止清理, 排除微信数据, 跳过Windows组件清理,
                new Label { Text = "微信 4", AutoSize = true }, 微信级别, 按钮("扫描微信", 扫描微信),
                按钮("清理微信", 清理微信), 停止微信清理, 微信状态
            });
            // Each of these controls ends a row of the flow panel.
            foreach (Control 行尾 in new Control[] { 系统盘, 自动清理, 停止清理, 跳过Windows组件清理, 停止微信清理 })
                面板.SetFlowBreak(行尾, true);
            Controls.Add(清理进度);
            Controls.Add(面板);

            Load += (s, e) => 显示系统盘(服务.读取系统盘空间());
            服务.进度更新 += 收到进度;
            服务.自动清理需要选择 += 询问最大清理;
            服务.微信清理进度更新 += 收到微信进度;
            服务.微信清理完成 += 收到微信结果;
            FormClosed += (s, e) =>
            {
                服务.进度更新 -= 收到进度;
                服务.自动清理需要选择 -= 询问最大清理;
                服务.微信清理进度更新 -= 收到微信进度;
                服务.微信清理完成 -= 收到微信结果;
            };
        }

        private static Button 按钮(string 文本, Action 动作)
        {
            var 按钮 = new Button { Text = 文本, AutoSize = true };
            按钮.Click += (s, e) => 动作();
            return 按钮;
        }

        /// <summary>服务在线程池上发事件，回到界面线程再动控件。</summary>
        private void 界面执行(Action 动作) => BeginInvoke(动作);

        private void 开始(磁盘清理模式 模式, string 触发原因)
        {
            // For example, 2 GB gives 2 × 2^30 = 2147483648 bytes, with the decimal truncated to
            // long; other modes send 0.
            var 请求 = new 磁盘清理请求
            {
                模式 = 模式,
                触发原因 = 触发原因,
                目标释放字节 = 模式 == 磁盘清理模式.按释放量 ? (long)(目标释放.Value * (1L << 30)) : 0,
                排除微信数据 = 排除微信数据.Checked,
                跳过Windows组件清理 = 跳过Windows组件清理.Checked
            };
            // When the service refuses, the message is chosen from the request alone: a
            // non-positive target in release mode, otherwise a run already in progress.
            if (服务.尝试开始(请求)) return;
            MessageBox.Show(this, 模式 == 磁盘清理模式.按释放量 && 请求.目标释放字节 <= 0
                ? "目标释放量必须大于 0。" : "已有清理正在运行。", Text);
        }

        private void 显示系统盘(磁盘空间信息 空间)
            => 系统盘.Text = $"系统盘 {空间.根目录}：可用 {大小(空间.可用字节)} / 共 {大小(空间.总字节)}";

        /// <summary>
        /// Example: progress A, B and C arrive before the UI runs. A finds the slot empty and
        /// queues one refresh, while B and C only replace it. The refresh takes C and empties the
        /// slot, so the next progress queues again.
        /// </summary>
        private void 收到进度(磁盘清理进度 进度)
        {
            // 每删一个文件都会发一次进度：只排一次界面刷新，刷新时取最新的一份。
            if (Interlocked.Exchange(ref 待显示进度, 进度) == null)
                界面执行(() => 显示进度(Interlocked.Exchange(ref 待显示进度, null)));
        }

        private void 显示进度(磁盘清理进度 进度)
        {
            if (进度.空间已读取)
                显示系统盘(new 磁盘空间信息 { 根目录 = 进度.系统盘根目录, 总字节 = 进度.总字节, 可用字节 = 进度.当前可用字节 });
            // Re-reads the service flag on every refresh instead of keeping a separate copy.
            自动清理.Checked = 服务.自动清理已启用;
            清理进度.Text = string.Join("\r\n",
                $"模式：{进度.模式}    触发原因：{进度.触发原因}",
                $"阶段：{进度.当前阶段}",
                $"路径：{进度.当前处理路径}",
                $"已检查：文件 {进度.已检查文件数}，目录 {进度.已检查目录数}    已删除：文件 {进度.已删除文件数}，目录 {进度.已删除目录数}    失败：{进度.失败文件数}",
                $"跳过：占用 {进度.占用跳过数}，权限 {进度.权限跳过数}，已消失 {进度.消失跳过数}，目录非空 {进度.非空目录跳过数}",
                $"已删除大小：{大小(进度.已删除逻辑字节数)}    实际释放：{大小(进度.实际释放字节数)}",
                $"停止原因：{(进度.正在运行 ? "运行中" : 进度.停止原因.ToString())}",
                $"错误：{进度.错误}");
        }

        /// <summary>
        /// On Yes it starts a maximum cleanup with the user's choice as the trigger; otherwise
        /// nothing runs.
        /// </summary>
        private void 询问最大清理(磁盘空间信息 空间) => 界面执行(() =>
        {
            string 问题 = $"系统盘 {空间.根目录} 总共只有 {大小(空间.总字节)}，自动清理到 10 GB 可用会删到你自己的文件。\r\n现在运行最大清理吗？";
            if (MessageBox.Show(this, 问题, Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
                开始(磁盘清理模式.最大清理, "用户选择");
        });

        private void 扫描微信()
        {
            // The level is read on the UI thread before queuing, so the pool thread never touches
            // the combo box.
            var 级别 = (微信4清理级别)微信级别.SelectedItem;
            微信状态.Text = "正在扫描微信" + 级别 + "…";
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string 文本;
                // Any exception becomes status text, so a failed scan cannot escape on the pool
                // thread.
                try
                {
                    var 结果 = 服务.扫描微信(级别);
                    文本 = $"微信{级别}：{结果.文件数} 个文件，{大小(结果.总字节数)}";
                }
                catch (Exception 异常) { 文本 = "扫描微信失败：" + 异常.Message; }
                界面执行(() => 微信状态.Text = 文本);
            });
        }

        private void 清理微信()
        {
            if (!服务.尝试开始微信清理(new 微信4清理请求 { 级别 = (微信4清理级别)微信级别.SelectedItem }))
                MessageBox.Show(this, "微信清理已在运行。", Text);
        }

        private void 收到微信进度(微信4清理进度 进度)
        {
            if (Interlocked.Exchange(ref 待显示微信进度, 进度) == null)
                界面执行(() =>
                {
                    // Empties the slot before formatting, so progress arriving during this refresh
                    // queues a new one.
                    var 最新 = Interlocked.Exchange(ref 待显示微信进度, null);
                    微信状态.Text = $"正在清理微信{最新.级别}：已删除 {最新.已删除文件数} 个文件，{大小(最新.已释放字节数)}，失败 {最新.失败文件数}  {最新.当前路径}";
                });
        }

        private void 收到微信结果(微信4清理结果 结果) => 界面执行(() =>
            微信状态.Text = $"微信{结果.级别}清理{(结果.已停止 ? "已停止" : "完成")}：已删除 {结果.已删除文件数} 个文件，{大小(结果.已释放字节数)}，失败 {结果.失败文件数}");

        /// <summary>
        /// Picks the largest unit reached: 1610612736 bytes gives 1.50 GB, 5242880 gives 5.0 MB,
        /// and 1000 stays in bytes.
        /// </summary>
        private static string 大小(long 字节)
            => 字节 >= 1L << 30 ? (字节 / (double)(1L << 30)).ToString("0.00") + " GB"
                : 字节 >= 1L << 20 ? (字节 / (double)(1L << 20)).ToString("0.0") + " MB" : 字节 + " 字节";
    }
}
