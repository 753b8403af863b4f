using System.Diagnostics;

namespace RiftInput.Tests;

/// <summary>The parts as built beside this test build (same configuration), started as their users start them.</summary>
internal static class Built
{
    private static readonly DirectoryInfo Output = new(AppContext.BaseDirectory.TrimEnd('/')); // tests/bin/<config>/net10.0
    internal static readonly string Root = Output.Parent!.Parent!.Parent!.Parent!.FullName;

    internal static string File(string part, string framework, string name)
        => Path.Combine(Root, part, "bin", Output.Parent!.Name, framework, name);

    internal static string TempFolder()
        => Directory.CreateTempSubdirectory("riftinput-").FullName;

    internal static Process Start(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file, args)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        return Process.Start(start)!;
    }

    internal static int Exit(Process process)
    {
        Assert.True(process.WaitForExit(30_000), "still running");
        return process.ExitCode;
    }
}
