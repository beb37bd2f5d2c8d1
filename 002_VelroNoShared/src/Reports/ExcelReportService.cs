using ClosedXML.Excel;

namespace VelroNo.Shared.Reports;

public static class ExcelReportService
{
    // ألوان النظام
    static readonly XLColor Primary = XLColor.FromArgb(26, 106, 191);
    static readonly XLColor DarkBlue = XLColor.FromArgb(26, 74, 138);
    static readonly XLColor LightBlue = XLColor.FromArgb(234, 243, 252);
    static readonly XLColor LightGray = XLColor.FromArgb(244, 247, 250);
    static readonly XLColor GreenBg = XLColor.FromArgb(220, 245, 227);
    static readonly XLColor RedBg = XLColor.FromArgb(255, 224, 224);

    public static string Export(ReportData d)
    {
        // A second-resolution timestamp keeps each export's file name distinct unless two run in
        // the same second.
        var fileName = $"VelroNo_Report_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
        var path = Path.Combine(ReportService.ReportsFolder, fileName);

        using var wb = new XLWorkbook();

        // ─────────── الشيت الأول: الملخص ───────────
        var ws = wb.Worksheets.Add("الملخص");
        // Right-to-left layout puts column 1 on the right, matching the Arabic labels.
        ws.RightToLeft = true;
        int row = 1;

        // عنوان رئيسي
        ws.Cell(row, 1).Value = d.PeriodLabel;
        // The title spans the same four columns whose widths are set below.
        var titleRange = ws.Range(row, 1, row, 4);
        titleRange.Merge();
        titleRange.Style.Font.Bold = true;
        titleRange.Style.Font.FontSize = 15;
        titleRange.Style.Font.FontColor = XLColor.White;
        titleRange.Style.Fill.BackgroundColor = Primary;
        titleRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Row(row).Height = 26;
        row++;

        // تاريخ الطباعة
        ws.Cell(row, 1).Value = "تاريخ الاصدار: " + DateTime.Now.ToString("yyyy-MM-dd hh:mm tt");
        var dateRange = ws.Range(row, 1, row, 4);
        dateRange.Merge();
        dateRange.Style.Font.FontSize = 10;
        dateRange.Style.Font.FontColor = XLColor.FromArgb(138, 156, 180);
        dateRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        // Skips one blank row before the first section.
        row += 2;

        // ─── ملخص الزيارات ───
        row = SectionHeader(ws, row, "الملخص التشغيلي");
        row = KeyValueHeader(ws, row);
        row = KeyValue(ws, row, "عدد الزيارات", d.TotalVisits);
        row = KeyValue(ws, row, "عدد المرضى", d.UniquePatients);
        row = KeyValue(ws, row, "زيارات الدم", d.BloodVisits);
        row = KeyValue(ws, row, "زيارات البول", d.UrineVisits);
        row = KeyValue(ws, row, "زيارات البراز", d.StoolVisits);
        row = KeyValue(ws, row, "مجموع التحاليل", d.TotalTests);
        row = KeyValue(ws, row, "النتائج الشاذة", d.AbnormalResults);
        row++;

        // ─── الملخص المالي ───
        row = SectionHeader(ws, row, $"الملخص المالي ({d.Currency})");
        row = KeyValueHeader(ws, row);
        row = KeyValue(ws, row, "عدد الفواتير", d.InvoiceCount);
        row = KeyValueMoney(ws, row, "المجموع قبل الخصم", d.TotalBeforeDiscount, null);
        row = KeyValueMoney(ws, row, "مجموع الخصم", d.TotalDiscount, null);
        row = KeyValueMoney(ws, row, "المبلغ المستحق", d.TotalDue, LightGray);
        row = KeyValueMoney(ws, row, "المبلغ المدفوع", d.TotalPaid, GreenBg);
        // The remaining amount is highlighted red only when money is still owed; zero or negative
        // stays gray.
        row = KeyValueMoney(ws, row, "المبلغ المتبقي", d.TotalRemaining, d.TotalRemaining > 0 ? RedBg : LightGray);
        row++;

        // ─── أكثر التحاليل ───
        if (d.TopTests.Count > 0)
        {
            row = SectionHeader(ws, row, "اكثر التحاليل طلبا");
            ws.Cell(row, 1).Value = "التحليل";
            ws.Cell(row, 2).Value = "عدد المرات";
            StyleHeaderRow(ws, row, 1, 2);
            row++;
            // Alternate rows are shaded, starting with an unshaded first row.
            bool alt = false;
            foreach (var (name, count) in d.TopTests)
            {
                ws.Cell(row, 1).Value = name;
                ws.Cell(row, 2).Value = count;
                var dataRange = ws.Range(row, 1, row, 2);
                dataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                dataRange.Style.Border.OutsideBorderColor = XLColor.FromArgb(208, 230, 255);
                if (alt) dataRange.Style.Fill.BackgroundColor = LightGray;
                ws.Cell(row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                alt = !alt;
                row++;
            }
        }

        // عرض الأعمدة للشيت الأول
        ws.Column(1).Width = 32;
        ws.Column(2).Width = 18;
        ws.Column(3).Width = 14;
        ws.Column(4).Width = 14;

        // ─────────── الشيت الثاني: تفاصيل الزيارات ───────────
        if (d.Visits.Count > 0)
        {
            // The details sheet is created only when there are visits, so an empty period yields a
            // one-sheet workbook.
            var ws2 = wb.Worksheets.Add("تفاصيل الزيارات");
            ws2.RightToLeft = true;
            int r = 1;

            // عنوان
            ws2.Cell(r, 1).Value = "تفاصيل الزيارات - " + d.PeriodLabel;
            // The title merges columns 1 to 9 while the table spans 10.
            var t2 = ws2.Range(r, 1, r, 9);
            t2.Merge();
            t2.Style.Font.Bold = true;
            t2.Style.Font.FontSize = 13;
            t2.Style.Font.FontColor = XLColor.White;
            t2.Style.Fill.BackgroundColor = Primary;
            t2.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws2.Row(r).Height = 24;
            r += 2;

            // رأس الجدول
            string[] hdrs = { "رقم الزيارة", "اسم المريض", "العمر", "الجنس", "نوع الفحص", "التاريخ", "عدد التحاليل", "المبلغ", "المدفوع" };
            for (int i = 0; i < hdrs.Length; i++) ws2.Cell(r, i + 1).Value = hdrs[i];
            // "المتبقي" is written separately as column 10, after the nine headers from the array.
            ws2.Cell(r, 10).Value = "المتبقي";
            StyleHeaderRow(ws2, r, 1, 10);
            // Records the header row; freezing that many rows keeps the title, blank row and
            // header visible while scrolling.
            int headerRow = r;
            r++;

            bool alt2 = false;
            foreach (var v in d.Visits)
            {
                ws2.Cell(r, 1).Value = v.VisitId;
                ws2.Cell(r, 2).Value = v.PatientName;
                ws2.Cell(r, 3).Value = v.Age;
                ws2.Cell(r, 4).Value = v.Gender;
                ws2.Cell(r, 5).Value = v.VisitType;
                ws2.Cell(r, 6).Value = v.DateText;
                ws2.Cell(r, 7).Value = v.TestsCount;
                ws2.Cell(r, 8).Value = v.Total;
                ws2.Cell(r, 9).Value = v.Paid;
                ws2.Cell(r, 10).Value = v.Remaining;

                // Borders and shading are applied per row, not to the whole table.
                var rowRange = ws2.Range(r, 1, r, 10);
                rowRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                rowRange.Style.Border.OutsideBorderColor = XLColor.FromArgb(208, 230, 255);
                if (alt2) rowRange.Style.Fill.BackgroundColor = LightGray;

                // محاذاة البيانات
                foreach (var col in new[] { 1, 3, 4, 5, 6, 7 })
                    ws2.Cell(r, col).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // تلوين المتبقي
                if (v.Remaining > 0)
                {
                    ws2.Cell(r, 10).Style.Font.Bold = true;
                    ws2.Cell(r, 10).Style.Font.FontColor = XLColor.FromArgb(231, 76, 60);
                }

                alt2 = !alt2;
                r++;
            }

            // صف المجموع
            ws2.Cell(r, 1).Value = "المجموع";
            // The totals label merges columns 1 to 7 so the three money totals line up under their
            // headers.
            ws2.Range(r, 1, r, 7).Merge();
            // The totals come from the report summary, not from summing the rows above.
            ws2.Cell(r, 8).Value = d.TotalDue;
            ws2.Cell(r, 9).Value = d.TotalPaid;
            ws2.Cell(r, 10).Value = d.TotalRemaining;
            var totalRow = ws2.Range(r, 1, r, 10);
            totalRow.Style.Font.Bold = true;
            totalRow.Style.Fill.BackgroundColor = LightBlue;
            totalRow.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            totalRow.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // عرض الأعمدة
            ws2.Column(1).Width = 12;
            ws2.Column(2).Width = 28;
            ws2.Column(3).Width = 8;
            ws2.Column(4).Width = 10;
            ws2.Column(5).Width = 14;
            ws2.Column(6).Width = 22;
            ws2.Column(7).Width = 12;
            ws2.Column(8).Width = 14;
            ws2.Column(9).Width = 14;
            ws2.Column(10).Width = 14;

            // تجميد رأس الجدول
            ws2.SheetView.FreezeRows(headerRow);
        }

        wb.SaveAs(path);
        return path;
    }

    /// <summary>
    /// Writes a section title merged across both key/value columns and returns the next free row.
    /// </summary>
    static int SectionHeader(IXLWorksheet ws, int row, string text)
    {
        ws.Cell(row, 1).Value = text;
        var rng = ws.Range(row, 1, row, 2);
        rng.Merge();
        rng.Style.Font.Bold = true;
        rng.Style.Font.FontSize = 12;
        rng.Style.Font.FontColor = DarkBlue;
        rng.Style.Fill.BackgroundColor = LightBlue;
        rng.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        ws.Row(row).Height = 20;
        return row + 1;
    }

    static int KeyValueHeader(IXLWorksheet ws, int row)
    {
        ws.Cell(row, 1).Value = "البند";
        ws.Cell(row, 2).Value = "القيمة";
        StyleHeaderRow(ws, row, 1, 2);
        return row + 1;
    }

    /// <summary>
    /// Shared header style for any column span; sets row height as well.
    /// </summary>
    static void StyleHeaderRow(IXLWorksheet ws, int row, int from, int to)
    {
        var rng = ws.Range(row, from, row, to);
        rng.Style.Font.Bold = true;
        rng.Style.Font.FontColor = XLColor.White;
        rng.Style.Fill.BackgroundColor = Primary;
        rng.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        rng.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        rng.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Row(row).Height = 20;
    }

    static int KeyValue(IXLWorksheet ws, int row, string label, int value)
    {
        ws.Cell(row, 1).Value = label;
        ws.Cell(row, 2).Value = value;
        StyleDataRow(ws, row, null);
        return row + 1;
    }

    /// <summary>
    /// The format shows thousands separators and up to two decimals; 1500 displays as "1,500".
    /// </summary>
    static int KeyValueMoney(IXLWorksheet ws, int row, string label, double value, XLColor? bg)
    {
        ws.Cell(row, 1).Value = label;
        ws.Cell(row, 2).Value = value;
        ws.Cell(row, 2).Style.NumberFormat.Format = "#,##0.##";
        StyleDataRow(ws, row, bg);
        return row + 1;
    }

    /// <summary>
    /// Border and optional fill cover only columns 1 and 2; a null colour leaves the row unfilled.
    /// </summary>
    static void StyleDataRow(IXLWorksheet ws, int row, XLColor? bg)
    {
        var rng = ws.Range(row, 1, row, 2);
        rng.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        rng.Style.Border.OutsideBorderColor = XLColor.FromArgb(208, 230, 255);
        if (bg != null) rng.Style.Fill.BackgroundColor = bg;
        ws.Cell(row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Cell(row, 2).Style.Font.Bold = true;
    }
}
