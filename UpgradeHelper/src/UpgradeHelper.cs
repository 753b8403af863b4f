/*
 * Prepares an existing install directory for an upgrade. It is invoked as "prepare <directory>
 * [installerPid]" and the whole run must finish within 20 seconds. Prepare first refuses to
 * continue while another matching setup process is running. It then validates the directory tree
 * and checks the product identity of the old executables. Finally it asks the running old instance
 * to exit over a named pipe and kills any matching process that is still running. Progress is
 * written to a status file, and the exit code is 0 (ready), 1 (refused or failed), 2 (bad
 * arguments) or 124 (timed out).
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

internal static class UpgradeHelper
{
    /// <summary>
    /// The status file sits beside this executable and is overwritten each time, so it only ever
    /// holds the latest message.
    /// </summary>
    static readonly string StatusFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "upgrade-status.txt");
    /// <summary>
    /// Volatile because the worker thread writes it through Status while the calling thread reads
    /// it after a timeout to name the stage that stalled.
    /// </summary>
    static volatile string Stage = "启动升级准备程序";

    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr handle, uint flags, StringBuilder path, ref uint length);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// For example, "prepare C:\App 4321" is valid, and "prepare C:\App" leaves installerPid at 0.
    /// Any other argument shape, or a non-numeric pid, returns 2 without writing a status.
    /// </summary>
    static int Main(string[] args)
    {
        if ((args.Length != 2 && args.Length != 3) || args[0] != "prepare") return 2;
        int installerPid = 0;
        if (args.Length == 3 && !int.TryParse(args[2], out installerPid)) return 2;
        return RunBounded(() => Prepare(args[1], installerPid), 20000);
    }

    /// <summary>
    /// The action runs on a background thread, so a hung action cannot keep the process alive after
    /// 124 is returned. result is only read after Join succeeds, and an exception becomes exit code
    /// 1 with the current Stage in the status text.
    /// </summary>
    internal static int RunBounded(Func<int> action, int milliseconds)
    {
        int result = 1;
        var worker = new Thread(delegate() { try { result = action(); } catch (Exception error) { Status("失败阶段：" + Stage + "；" + error.Message); result = 1; } });
        worker.IsBackground = true; worker.Start();
        if (worker.Join(milliseconds)) return result;
        Status("准备升级超时（" + Stage + "），尚未清理旧版文件。");
        return 124;
    }

    /// <summary>
    /// Also updates Stage, so later failure or timeout messages name the last step reached. The
    /// text is written as UTF-16 little-endian without a BOM, and write errors are ignored so
    /// reporting never aborts preparation.
    /// </summary>
    static void Status(string text)
    {
        Stage = text;
        try { File.WriteAllText(StatusFile, text, new UnicodeEncoding(false, false)); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Trailing backslashes are trimmed so paths compare equal regardless of form, for example
    /// "C:\" becomes "C:" and "C:\App\" becomes "C:\App".
    /// </summary>
    static string Normalize(string path)
    {
        return Path.GetFullPath(path).TrimEnd('\\');
    }

    static void ValidateTree(string root)
    {
        string rootPath = Path.GetPathRoot(root);
        // A UNC path is refused outright. A drive root is caught because root "C:" equals "C:\"
        // with its backslash trimmed.
        if (root.StartsWith(@"\\", StringComparison.Ordinal) || string.Equals(root, rootPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("不能将磁盘根目录作为安装目录。");
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (root.Equals(windows, StringComparison.OrdinalIgnoreCase) || root.StartsWith(windows + "\\", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("不能使用 Windows 系统目录。");
        foreach (Environment.SpecialFolder item in new[] {
            Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.Personal })
        {
            string special = Environment.GetFolderPath(item);
            if (special.Length > 0 && root.Equals(Normalize(special), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("不能使用个人资料或系统文件夹的根目录。");
        }
        // Walks from the directory up through every ancestor; levels that do not exist yet are
        // skipped, so a new path under safe parents passes.
        for (DirectoryInfo cursor = new DirectoryInfo(root); cursor != null; cursor = cursor.Parent)
            if (cursor.Exists && (cursor.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("安装路径包含目录链接，请先手动检查。");
        // A missing directory needs no content scan; Prepare treats it as a first install.
        if (!Directory.Exists(root)) return;
        var budget = Stopwatch.StartNew();
        var pending = new Stack<string>();
        pending.Push(root);
        int inspected = 0;
        // Iterative depth-first scan using a stack. The 4096-entry and 8-second limits cover the
        // whole tree, not each folder, and reparse points are rejected on files as well as
        // directories.
        while (pending.Count > 0)
            foreach (string path in Directory.EnumerateFileSystemEntries(pending.Pop()))
            {
                if (++inspected > 4096 || budget.ElapsedMilliseconds > 8000)
                    throw new InvalidOperationException("安装目录内容过多或读取缓慢，已停止自动清理。");
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("安装目录包含文件或目录链接。");
                if ((attributes & FileAttributes.Directory) != 0) pending.Push(path);
            }
    }

    /// <summary>
    /// Every refusal is thrown as InvalidOperationException, which RunBounded turns into exit code
    /// 1. Returning 0 means either nothing needed stopping or all matching old processes have
    /// exited.
    /// </summary>
    static int Prepare(string directory, int installerPid)
    {
        Status("检查其他安装器");
        bool otherInstaller = false;
        foreach (Process candidate in Process.GetProcesses())
            using (candidate)
                try
                {
                    // Only setup-like processes in this session count: the name must start with
                    // the product prefix and contain "Setup", and the caller's own installer pid
                    // is excluded.
                    if (candidate.Id == installerPid ||
                        candidate.SessionId != Process.GetCurrentProcess().SessionId ||
                        !candidate.ProcessName.StartsWith("RiftInput-", StringComparison.OrdinalIgnoreCase) ||
                        candidate.ProcessName.IndexOf("Setup", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    string processPath = ReadProcessPath(candidate.Id);
                    if (processPath != null && FileVersionInfo.GetVersionInfo(processPath).ProductName == "RiftInput") otherInstaller = true;
                }
                catch (Win32Exception) { } catch (InvalidOperationException) { }
        if (otherInstaller)
            throw new InvalidOperationException("另一个峡谷输入安装器仍在运行，请先结束旧安装器及其进程树。");

        Status("核对安装目录");
        string root = Normalize(directory);
        ValidateTree(root);
        if (!Directory.Exists(root)) { Status("首次安装，无需退出旧版。"); return 0; }
        string installed = Path.Combine(root, "RiftInput.exe");
        string uninstaller = Path.Combine(root, "Uninstall.exe");
        Status("核对旧版程序身份");
        // The uninstaller is optional, but if it is present its product name must match.
        if (File.Exists(uninstaller) && FileVersionInfo.GetVersionInfo(uninstaller).ProductName != "RiftInput")
            throw new InvalidOperationException("旧版卸载器身份不符。");
        if (!File.Exists(installed)) { Status("无需退出旧版，可继续安装或修复。"); return 0; }
        if (FileVersionInfo.GetVersionInfo(installed).ProductName != "RiftInput")
            throw new InvalidOperationException("旧版程序身份不符。");
        // Only these two exact image paths, compared case-insensitively, identify an old process
        // that may be stopped.
        var exactPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            installed, Path.Combine(root, "speech", "RiftInput.SpeechWorker.exe")
        };

        var targets = new List<Process>();
        try
        {
            Status("定位旧版进程");
            int session = Process.GetCurrentProcess().SessionId;
            foreach (string name in new[] { "RiftInput", "RiftInput.SpeechWorker" })
                foreach (Process candidate in Process.GetProcessesByName(name))
                {
                    bool tracked = false;
                    try
                    {
                        if (!candidate.HasExited && candidate.SessionId == session)
                        {
                            string path = ReadProcessPath(candidate.Id);
                            // A still-running process whose image path cannot be read has an
                            // unknown identity, so the upgrade stops instead of ignoring it.
                            if (path == null && !candidate.HasExited)
                                throw new InvalidOperationException("无法核对旧版进程权限，请先手动退出旧版。");
                            if (path != null && exactPaths.Contains(path)) { targets.Add(candidate); tracked = true; }
                        }
                    }
                    catch (InvalidOperationException) { if (!candidate.HasExited) throw; }
                    finally { if (!tracked) candidate.Dispose(); }
                }
            if (targets.Count > 8)
                throw new InvalidOperationException("旧版进程数量异常，请先手动退出。");
            if (targets.Count > 0)
            {
                Status("通知旧版保存设置并退出");
                // One exit request is sent for the whole installation, and then each target gets 2
                // seconds to leave on its own.
                TryGracefulExit(root, session);
                foreach (Process target in targets)
                {
                    if (target.WaitForExit(2000)) continue;
                    Status("结束未响应的旧版进程");
                    // The path is read again before killing, so a process whose image no longer
                    // matches is not killed. A null path on an exited process means it is already
                    // gone.
                    string current = ReadProcessPath(target.Id);
                    if (current == null && target.HasExited) continue;
                    if (!exactPaths.Contains(current)) throw new InvalidOperationException("进程身份变化，已停止升级。");
                    target.Kill();
                    if (!target.WaitForExit(3000)) throw new InvalidOperationException("旧版进程未退出，请关闭后重试。");
                }
            }
            Status("旧版已退出，可以开始清理程序文件。");
            return 0;
        }
        finally { foreach (Process item in targets) item.Dispose(); }
    }

    /// <summary>
    /// Best effort only: connect and write failures are swallowed, and the caller waits and kills
    /// regardless. The pipe name combines the user SID, the session and a key hashed from the
    /// directory.
    /// </summary>
    static void TryGracefulExit(string root, int session)
    {
        try
        {
            string key;
            // The key is the first 16 upper-case hex characters of the SHA-256 hash of the
            // upper-cased root, so differently cased spellings of a path map to one pipe.
            using (var sha = SHA256.Create()) key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(root.ToUpperInvariant()))).Replace("-", "").Substring(0, 16);
            string name = "RiftInput." + WindowsIdentity.GetCurrent().User.Value + "." + session + "." + key;
            using (var pipe = new NamedPipeClientStream(".", name, PipeDirection.Out, PipeOptions.Asynchronous))
            {
                pipe.Connect(750);
                byte[] bytes = Encoding.ASCII.GetBytes("exit\n");
                IAsyncResult result = pipe.BeginWrite(bytes, 0, bytes.Length, null, null);
                // If the write does not finish within 750 ms, EndWrite is skipped and the pipe is
                // disposed.
                using (var wait = result.AsyncWaitHandle) if (wait.WaitOne(750)) pipe.EndWrite(result);
            }
        }
        catch (IOException) { } catch (TimeoutException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns null when the process cannot be opened or the query fails. The handle is always
    /// closed, and the 32768-character buffer bounds the path length.
    /// </summary>
    static string ReadProcessPath(int pid)
    {
        IntPtr handle = OpenProcess(0x1000, false, pid);
        if (handle == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(32768);
            uint length = (uint)sb.Capacity;
            return QueryFullProcessImageName(handle, 0, sb, ref length) ? sb.ToString() : null;
        }
        finally { CloseHandle(handle); }
    }
}
