/*
 * Runs the WinForms message loop for the main window over the shared cleanup service, starts the
 * service only once the window is shown, and disposes the service after the loop ends.
 */
using System;
using System.Windows.Forms;

namespace windows
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // 内嵌的 IE 浏览器要能直接显示 JSON。
            if (!api.is设置json自己显示IEWeb()) api.设置json自己显示IEWeb();
            磁盘清理服务 服务 = 磁盘清理服务.默认实例;
            using (var 窗体 = new 主窗体(服务))
            {
                // 窗口显示后再启动：第一次检查在后台跑，它的进度要用窗口句柄回到界面线程。
                窗体.Shown += (s, e) => 服务.启动();
                Application.Run(窗体);
            }
            服务.Dispose();
        }
    }
}
