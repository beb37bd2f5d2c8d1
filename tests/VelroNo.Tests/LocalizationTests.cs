using System.Text.RegularExpressions;
using VelroNo.Shared.Localization;
using Xunit;

namespace VelroNo.Tests;

[Collection("db")]
public class LocalizationTests
{
    [Fact]
    public void EveryKeyUsedInCodeHasArabicAndEnglishText()
    {
        TestEnv.Init();

        // The repository root is the folder holding VelroNo.sln, above the test output folder.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "VelroNo.sln")))
            dir = dir.Parent;
        Assert.NotNull(dir);

        var keyPattern = new Regex(@"(?:LocalizationManager\.Get|\bt)\(""([^""]+)""\)");
        var keys = new[] { "001_VelroNo/src", "002_VelroNoShared/src" }
            .Select(p => Path.Combine(dir!.FullName, p))
            .Where(Directory.Exists)
            .SelectMany(p => Directory.EnumerateFiles(p, "*.cs", SearchOption.AllDirectories))
            .SelectMany(f => keyPattern.Matches(File.ReadAllText(f)).Select(m => m.Groups[1].Value))
            .Distinct()
            .OrderBy(k => k)
            .ToList();
        Assert.NotEmpty(keys);

        // An unknown key comes back as the key itself. Arabic text never equals a key, so it
        // shows the entry exists; the English text (which may equal the key, e.g. "Save") must be
        // filled and differ from the Arabic.
        var missing = new List<string>();
        try
        {
            LocalizationManager.SetLanguage("ar");
            var arabic = keys.ToDictionary(k => k, LocalizationManager.Get);
            LocalizationManager.SetLanguage("en");
            foreach (var key in keys)
            {
                var ar = arabic[key];
                var en = LocalizationManager.Get(key);
                if (string.IsNullOrWhiteSpace(ar) || ar == key || string.IsNullOrWhiteSpace(en) || en == ar)
                    missing.Add(key);
            }
        }
        finally
        {
            LocalizationManager.SetLanguage("ar");
        }

        Assert.True(missing.Count == 0, "Keys without text: " + string.Join(", ", missing));
    }
}
