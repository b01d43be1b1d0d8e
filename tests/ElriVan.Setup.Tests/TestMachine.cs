using Microsoft.Win32;

// Every test here changes process-wide state: HOME, the current directory, the registry stand-in.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElriVan.Setup.Tests;

/// <summary>
/// A fresh user for each test: HOME (where .NET finds the special folders on Linux) and the current
/// directory (where the Start menu folder lands) in a temporary folder, and an empty registry.
/// </summary>
public abstract class TestMachine : IDisposable
{
    readonly string _previousDirectory = Directory.GetCurrentDirectory();
    readonly string? _previousHome = Environment.GetEnvironmentVariable("HOME");
    protected readonly string Root = Directory.CreateTempSubdirectory("elrivan-test-").FullName;
    protected readonly Reports Progress = new();

    protected TestMachine()
    {
        Directory.CreateDirectory(Path.Combine(Root, ".local", "share"));
        Directory.CreateDirectory(Path.Combine(Root, "Desktop"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Directory.SetCurrentDirectory(Root);
        Registry.CurrentUser.DeleteSubKeyTree("Software", throwOnMissingSubKey: false);
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_previousDirectory);
        Environment.SetEnvironmentVariable("HOME", _previousHome);
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>Keeps every report in order as it is made (Progress&lt;T&gt; would post them later).</summary>
public sealed class Reports : IProgress<(int Percent, string Message)>
{
    public List<(int Percent, string Message)> All { get; } = [];

    public void Report((int Percent, string Message) value)
    {
        lock (All)
            All.Add(value);
    }
}
