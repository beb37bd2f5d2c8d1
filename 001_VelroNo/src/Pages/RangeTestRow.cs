/*
 * Builds a display row for one test from its name, category, subgroup and number of ranges, with a
 * localized count label and a badge brush.
 */
using VelroNo.Shared.Localization;
using VelroNo.Shared.Models;
using System.Windows.Media;

namespace VelroNo.Pages
{
    public class RangeTestRow
    {
        public TestConfig Test { get; set; } = null!;
        public string Name { get; set; } = string.Empty;
        public string CategoryText { get; set; } = string.Empty;
        public string CountText { get; set; } = string.Empty;
        public Brush BadgeColor { get; set; } = Brushes.Gray;

        /// <summary>
        /// A zero count gives the localized default label and a grey-blue badge; any other count,
        /// such as 3, gives "3" plus the localized suffix and a green badge.
        /// </summary>
        public static RangeTestRow From(TestConfig t, int rangeCount) =>
            new RangeTestRow
            {
                Test = t,
                Name = t.Name,
                CategoryText = t.Category + " / " + t.SubGroup,
                CountText = rangeCount == 0
                    ? LocalizationManager.Get("RngDefault")
                    : rangeCount + LocalizationManager.Get("RngCountSuffix"),
                BadgeColor = rangeCount == 0
                    ? new SolidColorBrush(Color.FromRgb(160, 180, 200))
                    : new SolidColorBrush(Color.FromRgb(39, 174, 96)),
            };
    }
}
