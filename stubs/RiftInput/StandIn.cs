// Stand-in for RiftInput.exe, the assistant's main program, which is not in this repository.
// It only lets the startup launcher and the upgrade helper run: it writes the arguments and the
// working folder it was started with to started.txt beside itself, and ends.
using System;
using System.IO;

internal static class StandIn
{
    private static void Main(string[] args)
    {
        File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.txt"),
            new[] { string.Join(" ", args), Environment.CurrentDirectory });
    }
}
