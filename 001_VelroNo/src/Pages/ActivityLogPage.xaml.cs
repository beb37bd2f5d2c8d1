using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelroNo.Shared.Database;

namespace VelroNo.Pages
{
    public partial class ActivityLogPage : Page
    {
        public ActivityLogPage()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// One activity log entry shaped for a table row, with brushes for its background and text.
    /// </summary>
    public class LogRow
    {
        /// <summary>
        /// Position of the entry in the displayed list.
        /// </summary>
        public int Index { get; set; }
        public string TimeText { get; set; } = string.Empty;
        public string ActionType { get; set; } = string.Empty;
        public string ActionTypeText { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public Brush RowBg { get; set; } = Brushes.White;
        public Brush TextBrush { get; set; } = Brushes.Black;
    }
}
