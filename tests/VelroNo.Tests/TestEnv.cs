namespace VelroNo.Tests;

/// <summary>
/// Points HOME and XDG_CONFIG_HOME at a fresh temporary folder once, before the library first
/// reads the app-data path, so tests never touch the real user folder.
/// </summary>
public static class TestEnv
{
    private static readonly object Lock = new();
    private static bool _done;

    public static void Init()
    {
        lock (Lock)
        {
            if (_done) return;
            _done = true;
            var dir = Path.Combine(Path.GetTempPath(), "velrono-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("HOME", dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, ".config"));
        }
    }
}
