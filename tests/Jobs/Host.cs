// Plays a script through the example host, as `dotnet run --project example` does, and returns what it printed.
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wildroot.Tests.Jobs;

internal static class Host
{
    /// <summary>
    /// Each call makes a fresh directory under the temp path, so one test's config, backups and
    /// reports never reach another test.
    /// </summary>
    public static string NewConfig() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wildroot-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public static string Play(params string[] lines) => PlayIn(NewConfig(), lines);

    public static string PlayIn(string config, params string[] lines)
    {
        var output = new StringWriter();
        // Everything the host writes goes to this writer, so the returned text is the whole
        // transcript, commands included.
        Wildroot.Example.Program.Run(config, lines, output);
        return output.ToString();
    }
}
