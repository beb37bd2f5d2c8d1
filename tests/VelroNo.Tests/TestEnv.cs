using VelroNo.Shared.Database;
using Xunit;

// Every test shares the one app-data folder and the static state of the library: run them in turn.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelroNo.Tests;

/// <summary>
/// Points HOME and XDG_CONFIG_HOME (where %APPDATA%, Desktop and Documents lie on Linux) at a fresh
/// temporary folder before the library's first use, places a font with Arabic glyphs where the PDF
/// services look for Arial, and prepares the database as the program does at start.
/// </summary>
public static class TestEnv
{
    private static readonly Lazy<string> Home = new(() =>
    {
        string home = Path.Combine(Path.GetTempPath(), "velrono-tests-" + Guid.NewGuid().ToString("N"));
        // Desktop and Documents, too, come back empty while their folders are missing.
        Directory.CreateDirectory(Path.Combine(home, "Desktop"));
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        Environment.SetEnvironmentVariable("HOME", home);
        // The config folder must exist as well, or ApplicationData comes back empty.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, ".config")).FullName);
        const string font = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        if (File.Exists(font) && !File.Exists(@"C:\Windows\Fonts\arial.ttf"))
            File.Copy(font, @"C:\Windows\Fonts\arial.ttf");
        DbInitializer.Initialize();
        return home;
    });

    public static string Init() => Home.Value;
}
