using System.Runtime.CompilerServices;
using Xunit;

// The databases are singletons in one data folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jaldevo.GmailReceiver.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// The data folder (ApplicationData) goes to a new temporary folder before any test runs.
    /// </summary>
    [ModuleInitializer]
    internal static void PointDataFolderAtTemp()
    {
        var home = Path.Combine(Path.GetTempPath(), "meltatix-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
    }
}
