using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelroNo.Shared.Lis;

/// <summary>
/// Device driver config stored as JSON in %APPDATA%\VelroNo\drivers\
/// Each device gets its own .json file — easy copy/backup.
/// </summary>
public class DeviceDriver
{
    public string Device { get; set; } = string.Empty;
    public string Type { get; set; } = "CBC";
    public string Protocol { get; set; } = "HL7";
    public string ComPort { get; set; } = string.Empty;
    public int BaudRate { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    public string Parity { get; set; } = "None";
    public string StopBits { get; set; } = "One";
    public int Port { get; set; } = 5100;

    /// <summary>"Listen" = server waits for device to connect.
    /// "Connect" = VelroNo initiates TCP connection to device.</summary>
    public string Mode { get; set; } = "Listen";
    /// <summary>
    /// The derived flags are computed from Mode and are not written back into the JSON file.
    /// </summary>
    [JsonIgnore]
    public bool IsConnectMode => string.Equals(Mode, "Connect", System.StringComparison.OrdinalIgnoreCase);
    [JsonIgnore]
    public bool IsSerialMode => string.Equals(Mode, "Serial", System.StringComparison.OrdinalIgnoreCase);
    [JsonIgnore]
    public bool IsSerialConfigured => IsSerialMode && ComPort.Trim().Length > 0;
    public bool Enabled { get; set; } = true;
    public string RemoteIp { get; set; } = string.Empty;
    public int RemotePort { get; set; }
    public bool IsConnectConfigured =>
        IsConnectMode && RemoteIp.Trim().Length > 0 && RemotePort > 0;

    /// <summary>
    /// Device-specific test codes → VelroNo test names.
    /// Key = code the device sends (e.g. "WBC", "HGB").
    /// Value = mapped test name.
    /// If a code is missing here, deviceCode is used as-is.
    /// </summary>
    public Dictionary<string, string> Mapping { get; set; } = new();

    /// <summary>Path to the JSON file — not persisted inside the file itself.</summary>
    [JsonIgnore]
    public string FilePath { get; set; } = string.Empty;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Returns mapped name if device code is mapped, deviceCode otherwise.</summary>
    public string MapTestName(string deviceCode) =>
        Mapping.TryGetValue(deviceCode, out var name) ? name : deviceCode;

    /// <summary>Returns mapped test name, or null if not mapped.</summary>
    public string? MapTestNameOrNull(string deviceCode) =>
        Mapping.TryGetValue(deviceCode, out var name) ? name : null;

    public static string DriversDir
    {
        get
        {
            var dir = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "VelroNo", "drivers");
            // The folder is created on every access, so LoadAll and Save never find it missing.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Load all .json driver files from the drivers directory.</summary>
    public static List<DeviceDriver> LoadAll()
    {
        var result = new List<DeviceDriver>();
        foreach (var file in Directory.GetFiles(DriversDir, "*.json"))
        {
            // A file that cannot be read or deserialized is skipped silently, so one bad file does
            // not stop the others from loading.
            try
            {
                var json = File.ReadAllText(file);
                var driver = JsonSerializer.Deserialize<DeviceDriver>(json, JsonOpts);
                // Files without a Device name are dropped from the list.
                if (driver != null && driver.Device.Length > 0)
                {
                    driver.FilePath = file;
                    result.Add(driver);
                }
            }
            catch { }
        }
        return result.OrderBy(d => d.Device).ToList();
    }

    /// <summary>Save this driver to its JSON file (or create new).</summary>
    public void Save()
    {
        // The file name is fixed on the first save only, so renaming Device later keeps writing
        // the old file. Invalid file-name characters and spaces become underscores and the name is
        // lower-cased; for example "CBC/Lab 2" becomes "cbc_lab_2.json".
        if (FilePath.Length == 0)
        {
            // Sanitize filename
            var safe = string.Join("_",
                Device.Split(Path.GetInvalidFileNameChars(),
                             System.StringSplitOptions.RemoveEmptyEntries))
                .Replace(" ", "_").ToLowerInvariant();
            FilePath = Path.Combine(DriversDir, safe + ".json");
        }
        var json = JsonSerializer.Serialize(this, JsonOpts);
        File.WriteAllText(FilePath, json);
    }

    public void Delete()
    {
        // Failures while deleting are swallowed, and FilePath keeps its value either way.
        try { if (FilePath.Length > 0 && File.Exists(FilePath)) File.Delete(FilePath); }
        catch { }
    }
}
