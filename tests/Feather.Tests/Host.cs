using Feather.Example;
using Xunit;

// The library takes one runtime per process, and the tests share it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Feather.Tests;

/// <summary>Opens a copy of a sample project in the example host and runs its commands.</summary>
public static class Host
{
    public static async Task<HostRuntime> Open(string sample)
    {
        var folder = Path.Combine(Path.GetTempPath(), "feather-tests", sample + "-" + Guid.NewGuid().ToString("N"));
        CopyFolder(Path.Combine(AppContext.BaseDirectory, "Samples", sample), folder);
        var host = HostRuntime.Start();
        await host.Open(folder);
        return host;
    }

    /// <summary>Runs a command of the example program and returns what it printed.</summary>
    public static string Run(this HostRuntime host, params string[] command)
    {
        var output = new StringWriter();
        host.Output = output;
        Assert.True(Program.Run(host, command[0], command[1..]));
        return output.ToString();
    }

    public static string[] Lines(this string output) => output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static string FileOf(this HostRuntime host, string relativePath) => Path.Combine(host.Folder.Root, relativePath);

    private static void CopyFolder(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }
}
