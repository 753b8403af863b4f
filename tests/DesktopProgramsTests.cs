using System.Diagnostics;
using System.Text;

namespace RiftInput.Tests;

/// <summary>The net48 upgrade helper and startup launcher under Mono, beside the stand-in RiftInput.exe.</summary>
[Collection("the upgrade helper looks for these processes by name")]
public class DesktopProgramsTests
{
    private static readonly string StandIn = Built.File("stubs/RiftInput", "net48", "RiftInput.exe");

    private static string Beside(string part, string program, bool withStandIn = false)
    {
        string folder = Built.TempFolder();
        File.Copy(Built.File(part, "net48", program), Path.Combine(folder, program));
        if (withStandIn) File.Copy(StandIn, Path.Combine(folder, "RiftInput.exe"));
        return folder;
    }

    private static (int, string) Prepare(params string[] args)
    {
        string helper = Beside("UpgradeHelper", "UpgradeHelper.exe");
        int exit = Built.Exit(Built.Start("mono", [Path.Combine(helper, "UpgradeHelper.exe"), .. args]));
        string status = Path.Combine(helper, "upgrade-status.txt");
        return (exit, File.Exists(status) ? File.ReadAllText(status, Encoding.Unicode) : "");
    }

    [Theory]
    [InlineData("prepare")]
    [InlineData("remove", "/tmp/RiftInput")]
    [InlineData("prepare", "/tmp/RiftInput", "setup")]
    public void UpgradeHelperRefusesBadArguments(params string[] args)
        => Assert.Equal(2, Prepare(args).Item1);

    [Fact]
    public void UpgradeHelperHasNothingToStopWithoutAnOldVersion()
    {
        string empty = Built.TempFolder();
        Assert.Equal((0, "首次安装，无需退出旧版。"), Prepare("prepare", Path.Combine(empty, "missing")));
        Assert.Equal((0, "无需退出旧版，可继续安装或修复。"), Prepare("prepare", empty, "4242"));
    }

    [Fact]
    public void UpgradeHelperRefusesUnsafeOrForeignFolders()
    {
        var (exit, status) = Prepare("prepare", "/");
        Assert.Equal((1, "失败阶段：核对安装目录；不能将磁盘根目录作为安装目录。"), (exit, status));

        string foreign = Built.TempFolder();
        File.WriteAllText(Path.Combine(foreign, "RiftInput.exe"), "not the assistant");
        Assert.Equal((1, "失败阶段：核对旧版程序身份；旧版程序身份不符。"), Prepare("prepare", foreign));
    }

    [Fact]
    public void UpgradeHelperAcceptsAGenuineInstall()
        => Assert.Equal((0, "旧版已退出，可以开始清理程序文件。"), Prepare("prepare", Beside("stubs/RiftInput", "RiftInput.exe")));

    [Fact]
    public void LauncherStartsTheAssistantInTheBackground()
    {
        string folder = Beside("StartupLauncher", "StartupLauncher.exe", withStandIn: true);
        Assert.Equal(0, Built.Exit(Built.Start("mono", Path.Combine(folder, "StartupLauncher.exe"))));
        string started = Path.Combine(folder, "started.txt");
        string[] lines = [];
        for (int i = 0; i < 100 && lines.Length < 2; i++, Thread.Sleep(100))
            lines = File.Exists(started) ? File.ReadAllLines(started) : [];
        Assert.Equal(["--background", folder], lines);
        foreach (Process standIn in Process.GetProcessesByName("RiftInput")) Built.Exit(standIn);
    }

    [Fact]
    public void LauncherSaysTheInstallIsIncomplete()
    {
        Process launcher = Built.Start("mono", Path.Combine(Beside("StartupLauncher", "StartupLauncher.exe"), "StartupLauncher.exe"));
        string ok = Xdotool("search", "--sync", "--name", "^OK$").Split('\n')[0]; // needs DISPLAY, as under xvfb-run
        Assert.Contains("峡谷输入", Xdotool("search", "--name", ".", "getwindowname", "%@").Split('\n'));
        Xdotool("mousemove", "--window", ok, "5", "5", "click", "1");
        Assert.Equal(1, Built.Exit(launcher));
    }

    private static string Xdotool(params string[] args)
    {
        Process xdotool = Built.Start("xdotool", args);
        Assert.Equal(0, Built.Exit(xdotool));
        return xdotool.StandardOutput.ReadToEnd().Trim();
    }
}
