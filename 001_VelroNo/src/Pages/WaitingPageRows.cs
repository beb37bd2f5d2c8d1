using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelroNo.Shared.Lis;

namespace VelroNo.Pages
{
    /// <summary>VisitRow — صف زيارة واحد كما يُعرض في جدول الحضور.</summary>
    public class VisitRow
    {
        /// <summary>رقم الزيارة.</summary>
        public int Id { get; set; }
        /// <summary>اسم المريض.</summary>
        public string PatientName { get; set; } = string.Empty;
        /// <summary>نوع الزيارة الخام.</summary>
        public string TypeRaw { get; set; } = string.Empty;
        /// <summary>نص نوع الزيارة المعروض.</summary>
        public string TypeLabel { get; set; } = string.Empty;
        /// <summary>تاريخ الزيارة.</summary>
        public DateTime Date { get; set; }
        /// <summary>نص التاريخ المعروض.</summary>
        public string DateText { get; set; } = string.Empty;
        /// <summary>لون خلفية الصف، أبيض افتراضياً.</summary>
        public Brush RowBrush { get; set; } = Brushes.White;
        /// <summary>جنس المريض.</summary>
        public string Gender { get; set; } = string.Empty;
        /// <summary>عمر المريض.</summary>
        public int Age { get; set; }
        /// <summary>الطبيب المحيل كما هو.
        /// <see cref="DoctorText"/> هو النص الذي يراه المستخدم.</summary>
        public string Doctor { get; set; } = string.Empty;
        /// <summary><c>Doctor</c> إن لم يكن فارغاً، وإلا "—".</summary>
        public string DoctorText => Doctor.Length > 0 ? Doctor : "—";
        /// <summary>هاتف المريض.</summary>
        public string Phone { get; set; } = string.Empty;
    }
    /// <summary>PendingRow: مرآة لـ<see cref="PendingResult"/> مع النصوص والألوان المحسوبة
    /// بصيغة الواجهة.</summary>
    public class PendingRow
    {
        /// <summary>PendingResult الأصلي.</summary>
        public PendingResult Item { get; set; } = null!;
        public string DisplayName { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string CountText { get; set; } = string.Empty;
        public string TimeText { get; set; } = string.Empty;
        public string AgoText { get; set; } = string.Empty;
        public string SampleId { get; set; } = string.Empty;
        /// <summary>"<c>N نتيجة شاذة</c>" أو نص فارغ عند عدم وجود شاذ.</summary>
        public string AbnormalText { get; set; } = string.Empty;
        /// <summary>أحمر عند وجود شاذ، أزرق فيما عدا ذلك.</summary>
        public Brush StripColor { get; set; } = Brushes.Gray;
        /// <summary>
        /// Visible only when the abnormal count is above zero, matching AbnormalText; for example,
        /// a count of 3 gives "3 نتيجة شاذة" and a visible badge.
        /// </summary>
        public Visibility AbnormalVisibility { get; set; } = Visibility.Collapsed;
        /// <summary>
        /// Collapsed unless SampleId is non-empty. SampleId must not be null, or From throws on its
        /// Length.
        /// </summary>
        public Visibility SampleVisibility { get; set; } = Visibility.Collapsed;

        /// <summary>
        /// Builds a display row from a pending result; every count, text and colour below is
        /// derived from this one PendingResult, so rebuild the row when the result changes.
        /// </summary>
        public static PendingRow From(PendingResult p)
        {
            // Read once so the text, visibility and strip colour all agree. Zero or a negative
            // count gives no text, a collapsed badge and the blue strip.
            int a = p.AbnormalCount;
            return new PendingRow
            {
                Item = p,
                DisplayName = p.DisplayName, DeviceName = p.DeviceName,
                CountText = p.CountText, TimeText = p.TimeText, AgoText = p.AgoText,
                SampleId = p.SampleId,
                AbnormalText = a > 0 ? a + " نتيجة شاذة" : string.Empty,
                AbnormalVisibility = a > 0 ? Visibility.Visible : Visibility.Collapsed,
                SampleVisibility = p.SampleId.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
                StripColor = a > 0 ? new SolidColorBrush(Color.FromRgb(0xE7, 0x4C, 0x3C))
                                    : new SolidColorBrush(Color.FromRgb(0x1A, 0x6A, 0xBF)),
            };
        }
    }
}
