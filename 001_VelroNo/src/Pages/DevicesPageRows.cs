/*
 * Plain row objects for lists of devices, code-to-test mappings and unrecognised result codes.
 * Only DeviceRow has logic: its From method builds a row from a DeviceDriver and a running flag.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using VelroNo.Shared.Lis;
using VelroNo.Shared.Localization;

namespace VelroNo.Pages
{
    public class DeviceRow
    {
        public string Device { get; set; } = string.Empty;
        public int Port { get; set; }
        public string Protocol { get; set; } = string.Empty;
        public string TypeLabel { get; set; } = string.Empty;
        public string MappingCount { get; set; } = string.Empty;
        /// <summary>
        /// Grey is the default, so a row built without From reads as not running.
        /// </summary>
        public Brush StatusColor { get; set; } = new SolidColorBrush(Color.FromRgb(149, 165, 166));
        /// <summary>
        /// Holds the driver the row was built from, so the row can point back to its source.
        /// </summary>
        public DeviceDriver? Driver { get; set; }

        /// <summary>
        /// Known type strings become localized labels, and any other type is shown as it is.
        /// MappingCount joins the count with a localized suffix, so three mappings gives "3" then
        /// that text. Running rows are green, others grey.
        /// </summary>
        public static DeviceRow From(DeviceDriver d, bool running) => new DeviceRow
        {
            Driver = d,
            Device = d.Device,
            Port = d.Port,
            Protocol = d.Protocol,
            TypeLabel = d.Type switch
            {
                "CBC" => LocalizationManager.Get("DevTypeCBC"),
                "Chemistry" => LocalizationManager.Get("DevTypeChem"),
                "Immunoassay" => LocalizationManager.Get("DevTypeImmuno"),
                "Urine" => LocalizationManager.Get("DevTypeUrine"),
                _ => d.Type
            },
            MappingCount = d.Mapping.Count + LocalizationManager.Get("DevMappedCount"),
            StatusColor = running ? new SolidColorBrush(Color.FromRgb(46, 204, 113)) : new SolidColorBrush(Color.FromRgb(149, 165, 166))
        };
    }

    public class MappingRow
    {
        public string Code { get; set; } = string.Empty;
        public string TestName { get; set; } = string.Empty;
    }

    public class UnknownRow
    {
        public string Device { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string SampleValue { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        /// <summary>
        /// Test names the row can offer; it starts as an empty list, not null.
        /// </summary>
        public List<string> AvailableTests { get; set; } = new();
        public string SelectedTest { get; set; } = string.Empty;
    }
}
