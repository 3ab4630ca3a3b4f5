namespace LantaRa.Tests;

/// <summary>
/// HOME is one for the whole process, so the tests that move it never run in parallel.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class HomeCollection
{
    public const string Name = "HOME";
}

/// <summary>
/// Points HOME at a fresh temporary folder for each test, with the .config and Documents folders
/// that ConfigService reaches through GetFolderPath, so the services run on their own defaults.
/// </summary>
public abstract class HomeTest : IDisposable
{
    private readonly string? _previousHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    protected string Home { get; } = Path.Combine(Path.GetTempPath(), "lantara-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The default source folder, .gemini under the user profile.
    /// </summary>
    protected string Gemini => Path.Combine(Home, ".gemini");

    protected HomeTest()
    {
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
    }

    protected void WriteSource(string relativePath, string content)
    {
        var path = Path.Combine(Gemini, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    protected string ReadSource(string relativePath) => File.ReadAllText(Path.Combine(Gemini, relativePath));

    protected static string SnapshotFolder(Services.ConfigService config, string snapshotId) =>
        Path.Combine(config.Config.DestinationDirectory, "snapshots", snapshotId.Replace('/', Path.DirectorySeparatorChar));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _previousHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
        Directory.Delete(Home, recursive: true);
    }
}
