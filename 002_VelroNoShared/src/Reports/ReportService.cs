/*
 * Build opens a DatabaseService and keeps visits whose date falls in the half-open range from ≤
 * date < toExclusive. It counts them by type and sums the period's invoices. It then walks the
 * visits once, giving each a report row with its test count and invoice amounts and tallying test
 * names for a top-ten list. BuildToday, BuildThisMonth and BuildRange only turn a calendar period
 * into that half-open range plus a label. ExportCsv takes any ReportData, writes it as CSV
 * sections into ReportsFolder, and passes its text fields through Esc.
 */
using System.Text;
using VelroNo.Shared.Database;
using VelroNo.Shared.Models;

namespace VelroNo.Shared.Reports;

// Aggregates lab data for a date range (needs no external package) and
// exports it to a CSV file that opens directly in Excel.
public static class ReportService
{
    public static ReportData Build(DateTime from, DateTime toExclusive, string periodLabel)
    {
        var db = new DatabaseService();
        var data = new ReportData
        {
            From = from,
            To = toExclusive.AddDays(-1),
            PeriodLabel = periodLabel,
            Currency = db.GetSetting("currency", "IQD")
        };

        // All visits are loaded and filtered in memory. A visit exactly at toExclusive belongs to
        // the next period. Ordering by Id fixes the row order in the export.
        var visits = db.GetVisits()
            .Where(v => v.VisitDate >= from && v.VisitDate < toExclusive)
            .OrderBy(v => v.Id)
            .ToList();

        data.TotalVisits = visits.Count;
        data.BloodVisits = visits.Count(v => v.VisitType == "BLOOD");
        data.UrineVisits = visits.Count(v => v.VisitType == "URINE");
        data.StoolVisits = visits.Count(v => v.VisitType == "STOOL");
        // Patients are counted by distinct non-empty name, so two patients with the same name
        // count once and visits with no patient or an empty name are skipped.
        data.UniquePatients = visits.Select(v => v.Patient?.Name ?? "")
            .Where(n => n.Length > 0).Distinct().Count();

        // Financial totals for the period.
        var invoices = db.GetInvoicesBetween(from, toExclusive);
        data.InvoiceCount = invoices.Count;
        data.TotalBeforeDiscount = invoices.Sum(i => i.Subtotal);
        data.TotalDiscount = invoices.Sum(i => i.Discount);
        data.TotalDue = invoices.Sum(i => i.Total);
        data.TotalPaid = invoices.Sum(i => i.Paid);
        data.TotalRemaining = data.TotalDue - data.TotalPaid;
        // Grouping before ToDictionary avoids a duplicate-key exception when several invoices
        // share a VisitId; each row then uses the first such invoice.
        var invoiceByVisit = invoices.GroupBy(i => i.VisitId)
            .ToDictionary(g => g.Key, g => g.First());

        var popular = new Dictionary<string, int>();
        foreach (var v in visits)
        {
            var row = new VisitReportRow
            {
                VisitId = v.Id,
                PatientName = v.Patient?.Name ?? "-",
                Age = v.Patient?.Age ?? 0,
                Gender = v.Patient?.Gender ?? "",
                VisitType = v.VisitType,
                VisitDate = v.VisitDate
            };

            if (v.VisitType == "BLOOD")
            {
                // A blood visit counts one test per result, and any flag other than Normal counts
                // as abnormal.
                var results = db.GetResultsByVisit(v.Id);
                row.TestsCount = results.Count;
                data.TotalTests += results.Count;
                data.AbnormalResults += results.Count(r => r.IsAbnormal != AbnormalFlags.Normal);

                foreach (var r in results)
                {
                    var name = r.TestConfig?.Name;
                    if (string.IsNullOrEmpty(name)) continue;
                    // Results with no config or an empty test name still count toward TestsCount
                    // but are left out of the popularity tally.
                    popular[name] = popular.TryGetValue(name, out int c) ? c + 1 : 1;
                }
            }
            else
            {
                // Other visit types: one screening counted as one test.
                row.TestsCount = 1;
                data.TotalTests += 1;
            }

            // Visits with no invoice keep the row's default amounts.
            if (invoiceByVisit.TryGetValue(v.Id, out var inv))
            {
                row.Total = inv.Total;
                row.Paid = inv.Paid;
                row.Remaining = inv.Total - inv.Paid;
            }
            data.Visits.Add(row);
        }

        // Keeps the ten names with the highest counts, highest first.
        data.TopTests = popular.OrderByDescending(kv => kv.Value).Take(10)
            .Select(kv => (kv.Key, kv.Value)).ToList();

        return data;
    }

    public static ReportData BuildToday()
    {
        var d = DateTime.Today;
        // The range runs from today's midnight to the next midnight.
        return Build(d, d.AddDays(1), "تقرير يومي - " + d.ToString("yyyy-MM-dd"));
    }

    public static ReportData BuildThisMonth()
    {
        var now = DateTime.Now;
        // Adding one month to the first day gives the next month's first day, so To becomes this
        // month's last day.
        var first = new DateTime(now.Year, now.Month, 1);
        return Build(first, first.AddMonths(1),
            "تقرير شهري - " + first.ToString("yyyy-MM"));
    }

    public static ReportData BuildRange(DateTime from, DateTime to)
    {
        // Both ends are cut to midnight, and the end is moved one day past to, so the whole last
        // day is included. For example, from 10:00 on day 5 to 08:00 on day 7 becomes day 5 00:00
        // up to day 8 00:00.
        var f = from.Date;
        var end = to.Date.AddDays(1);
        return Build(f, end, "تقرير من " + f.ToString("yyyy-MM-dd")
            + " الى " + to.Date.ToString("yyyy-MM-dd"));
    }

    public static string ReportsFolder
    {
        get
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "VelroNo_Reports");
            // CreateDirectory does nothing when the folder already exists, so each read of this
            // property can call it.
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    private static string Esc(string? value)
    {
        value ??= "";
        // Values holding a quote, comma or newline are wrapped in quotes with inner quotes
        // doubled, so a"b becomes "a""b".
        if (value.Contains('"') || value.Contains(',') || value.Contains('\n'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }

    // Writes a UTF-8 CSV report and returns the file path.
    public static string ExportCsv(ReportData d)
    {
        // The file name carries the export time down to the second.
        var fileName = "VelroNo_Report_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv";
        var path = Path.Combine(ReportsFolder, fileName);

        var sb = new StringBuilder();
        sb.AppendLine(Esc(d.PeriodLabel));
        sb.AppendLine();

        sb.AppendLine("الملخص التشغيلي");
        sb.AppendLine("البند,القيمة");
        sb.AppendLine("عدد الزيارات," + d.TotalVisits);
        sb.AppendLine("عدد المرضى," + d.UniquePatients);
        sb.AppendLine("زيارات الدم," + d.BloodVisits);
        sb.AppendLine("زيارات البول," + d.UrineVisits);
        sb.AppendLine("زيارات البراز," + d.StoolVisits);
        sb.AppendLine("مجموع التحاليل," + d.TotalTests);
        sb.AppendLine("النتائج الشاذة," + d.AbnormalResults);
        sb.AppendLine();

        sb.AppendLine("الملخص المالي (" + d.Currency + ")");
        sb.AppendLine("البند,القيمة");
        sb.AppendLine("عدد الفواتير," + d.InvoiceCount);
        // The "0.##" format drops trailing zeros and keeps at most two decimals, so 1500.50 is
        // written as 1500.5.
        sb.AppendLine("المجموع قبل الخصم," + d.TotalBeforeDiscount.ToString("0.##"));
        sb.AppendLine("مجموع الخصم," + d.TotalDiscount.ToString("0.##"));
        sb.AppendLine("المبلغ المستحق," + d.TotalDue.ToString("0.##"));
        sb.AppendLine("المبلغ المدفوع," + d.TotalPaid.ToString("0.##"));
        sb.AppendLine("المبلغ المتبقي," + d.TotalRemaining.ToString("0.##"));
        sb.AppendLine();

        if (d.TopTests.Count > 0)
        {
            sb.AppendLine("اكثر التحاليل طلبا");
            sb.AppendLine("التحليل,عدد المرات");
            foreach (var (name, count) in d.TopTests)
                sb.AppendLine($"{Esc(name)},{count}");
            sb.AppendLine();
        }

        sb.AppendLine("تفاصيل الزيارات");
        sb.AppendLine("رقم الزيارة,اسم المريض,العمر,الجنس,نوع الفحص,التاريخ,عدد التحاليل,"
            + "المبلغ,المدفوع,المتبقي");
        foreach (var row in d.Visits)
        {
            // String.Join fills the ten columns in the same order as the header above.
            sb.AppendLine(string.Join(",",
                row.VisitId, Esc(row.PatientName), row.Age, Esc(row.Gender),
                Esc(row.VisitType), Esc(row.DateText), row.TestsCount,
                row.TotalText, row.PaidText, row.RemainingText));
        }

        // UTF-8 BOM so Excel displays Arabic correctly.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        return path;
    }
}
