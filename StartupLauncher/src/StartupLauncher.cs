using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class StartupLauncher
{
    [STAThread]
    private static int Main()
    {
        string app = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RiftInput.exe");
        try
        {
            if (!File.Exists(app))
            {
                throw new IOException("Missing assistant executable");
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(app, "--background");
            startInfo.UseShellExecute = true;
            startInfo.Verb = "runas";
            startInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Process.Start(startInfo);
            return 0;
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            if (exception.NativeErrorCode != 1223)
            {
                MessageBox.Show("无法启动峡谷输入，请从开始菜单重新打开或重新安装。", "峡谷输入");
            }
            return exception.NativeErrorCode;
        }
        catch (IOException)
        {
            MessageBox.Show("峡谷输入安装不完整，请重新安装。", "峡谷输入");
            return 1;
        }
    }
}
