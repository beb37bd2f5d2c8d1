namespace VelroNo.Tests;

/// <summary>
/// Points HOME and XDG_CONFIG_HOME at a fresh temporary folder once per test run, before the
/// library first reads its paths. The config folder must exist, or ApplicationData comes back empty.
/// </summary>
public static class TestEnv
{
    private static readonly object _lock = new();
    private static string? _dir;

    public static string Init()
    {
        lock (_lock)
        {
            if (_dir is not null) return _dir;
            var dir = Directory.CreateTempSubdirectory("velrono-tests-").FullName;
            Environment.SetEnvironmentVariable("HOME", dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
                Directory.CreateDirectory(Path.Combine(dir, ".config")).FullName);
            return _dir = dir;
        }
    }
}
