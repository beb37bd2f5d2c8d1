/*
 * Holds one patient's aggregated listing row (identity, visit count, first and last visit dates),
 * and its read-only text properties format those values for display.
 */
using VelroNo.Shared.Models;

namespace VelroNo.Shared.Database
{
    public class PatientSummary
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Age { get; set; }
        public string AgeUnit { get; set; } = "سنة";
        public string Gender { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Doctor { get; set; } = string.Empty;
        public int VisitsCount { get; set; }
        public DateTime FirstVisit { get; set; }
        public DateTime LastVisit { get; set; }

        // النصوص المُنسّقة للعرض في الواجهة
        public string AgeText      => Patient.FormatAge(Age, AgeUnit);
        /// <summary>
        /// The time of day is dropped, so a visit at 14:30 on 2024-03-05 shows as 2024-03-05.
        /// </summary>
        public string FirstVisitText => FirstVisit.ToString("yyyy-MM-dd");
        public string LastVisitText  => LastVisit.ToString("yyyy-MM-dd");
        public string VisitsText     => VisitsCount + " زيارة";
        /// <summary>
        /// An empty doctor or phone shows as a dash instead of a blank cell.
        /// </summary>
        public string DoctorText     => Doctor.Length > 0 ? Doctor : "—";
        public string PhoneText      => Phone.Length > 0 ? Phone : "—";
    }
}
