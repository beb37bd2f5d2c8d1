/*
 * Renders a period summary report as an A4 PDF in the reports folder, opens it with the shell's
 * default viewer and returns its path. The caller fills a ReportData with counts, money totals,
 * top tests and per-visit rows. BuildReport reads lab and layout settings from DatabaseService and
 * sets page margins from the configured header and footer heights. It then adds blocks top to
 * bottom: optional letterhead, title and issue time, a statistics table and a money table, then
 * the top-tests and visit tables only when their lists are non-empty. All text uses one embedded
 * font built in the constructor. Small helpers build cells with right-to-left or left-to-right run
 * direction.
 */
using System.Globalization;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using VelroNo.Shared;
using VelroNo.Shared.Database;

namespace VelroNo.Shared.Reports;

/// <summary>A per-visit row used by the report's detail section.</summary>
public class VisitReportRow
{
    public int VisitId { get; set; }
    public string PatientName { get; set; } = string.Empty;
    public int Age { get; set; }
    public string Gender { get; set; } = string.Empty;
    public string VisitType { get; set; } = string.Empty;
    public DateTime VisitDate { get; set; }
    /// <summary>
    /// Uses a 12-hour clock with an AM/PM marker under the current culture, so a visit at 14:05
    /// shows its time as 02:05 PM after the date.
    /// </summary>
    public string DateText => VisitDate.ToString("yyyy-MM-dd hh:mm tt");
    public int TestsCount { get; set; }
    public double Total { get; set; }
    public double Paid { get; set; }
    public double Remaining { get; set; }
    /// <summary>
    /// "0.##" keeps at most two decimals and drops trailing zeros: 1500 prints "1500", 12.5 prints
    /// "12.5", and 3.456 rounds to "3.46"; the decimal separator follows the current culture.
    /// </summary>
    public string TotalText => Total.ToString("0.##");
    public string PaidText => Paid.ToString("0.##");
    public string RemainingText => Remaining.ToString("0.##");
}

/// <summary>
/// Plain data carrier filled by the caller; BuildReport prints the values as given and derives none
/// of the totals, so the summary rows and the visit table's total row match Visits only if the
/// caller keeps them consistent.
/// </summary>
public class ReportData
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public string PeriodLabel { get; set; } = string.Empty;
    /// <summary>
    /// Appended after every money amount and shown in the finance section title; "IQD" unless the
    /// caller sets another.
    /// </summary>
    public string Currency { get; set; } = "IQD";

    // Visits
    public int TotalVisits { get; set; }
    public int BloodVisits { get; set; }
    public int UrineVisits { get; set; }
    public int StoolVisits { get; set; }
    public int UniquePatients { get; set; }

    // Tests
    public int TotalTests { get; set; }
    public int AbnormalResults { get; set; }

    // Finance
    public int InvoiceCount { get; set; }
    public double TotalBeforeDiscount { get; set; }
    public double TotalDiscount { get; set; }
    public double TotalDue { get; set; }
    public double TotalPaid { get; set; }
    public double TotalRemaining { get; set; }

    // Most-requested tests for the period (Test, Count).
    public List<(string Test, int Count)> TopTests { get; set; } = new();

    // Per-visit details.
    public List<VisitReportRow> Visits { get; set; } = new();
}

public class ReportPdfService
{
    /// <summary>
    /// RGB colours for the report; static, so every instance reuses the same objects.
    /// </summary>
    private static readonly BaseColor PrimaryBlue = new(26, 106, 191);
    private static readonly BaseColor DarkBlue = new(26, 74, 138);
    private static readonly BaseColor LightBlue = new(234, 243, 252);
    private static readonly BaseColor LightGray = new(242, 245, 248);
    private static readonly BaseColor GrayText = new(138, 156, 180);
    private static readonly BaseColor GreenColor = new(39, 174, 96);
    private static readonly BaseColor RedColor = new(231, 76, 60);

    /// <summary>
    /// Points per millimetre (72 pt per inch divided by 25.4 mm per inch); converts the header and
    /// footer settings, given in mm, into page margins.
    /// </summary>
    private const float MmPt = 2.83465f;

    /// <summary>
    /// Built once per instance; the fonts below and the per-cell fonts created later all draw from
    /// this base font.
    /// </summary>
    private readonly BaseFont _base;
    private readonly Font _title;
    private readonly Font _header;
    private readonly Font _bold;
    private readonly Font _normal;
    private readonly Font _small;

    static ReportPdfService()
    {
        try
        {
            // Makes the legacy code-page encodings available to the process before the first
            // instance is made; any error is swallowed so construction still proceeds.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }
        catch { }
    }

    public ReportPdfService()
    {
        // Prefers Arial and falls back to Tahoma when Arial is absent from the fixed Windows fonts
        // folder.
        string fontPath = @"C:\Windows\Fonts\arial.ttf";
        if (!File.Exists(fontPath))
            fontPath = @"C:\Windows\Fonts\tahoma.ttf";
        // IDENTITY_H with EMBEDDED writes text as Unicode glyph IDs and puts the font into the
        // PDF, so Arabic glyphs render without relying on fonts on the reader's machine.
        _base = BaseFont.CreateFont(fontPath, BaseFont.IDENTITY_H, BaseFont.EMBEDDED);
        _title = new Font(_base, 16f, Font.BOLD, DarkBlue);
        _header = new Font(_base, 10f, Font.BOLD, BaseColor.WHITE);
        _bold = new Font(_base, 10f, Font.BOLD, BaseColor.BLACK);
        _normal = new Font(_base, 9.5f, Font.NORMAL, BaseColor.BLACK);
        _small = new Font(_base, 8.5f, Font.NORMAL, GrayText);
    }

    // Table cells with an explicit run direction: RtlCell for Arabic text, LtrCell for Latin text.
    private static PdfPCell RtlCell(string text, Font font, BaseColor bg = null, int align = Element.ALIGN_RIGHT)
    {
        // Null text becomes an empty phrase, so callers may pass missing values; every cell gets 5
        // pt padding and the same light-blue border, and only the background is optional.
        var c = new PdfPCell(new Phrase(text ?? string.Empty, font))
        {
            RunDirection = PdfWriter.RUN_DIRECTION_RTL,
            HorizontalAlignment = align,
            VerticalAlignment = Element.ALIGN_MIDDLE,
            Padding = 5,
            BorderColor = new BaseColor(208, 230, 255)
        };
        if (bg != null) c.BackgroundColor = bg;
        return c;
    }

    /// <summary>
    /// Defaults to centered, whereas RtlCell defaults to right alignment.
    /// </summary>
    private static PdfPCell LtrCell(string text, Font font, BaseColor bg = null, int align = Element.ALIGN_CENTER)
    {
        var c = new PdfPCell(new Phrase(text ?? string.Empty, font))
        {
            RunDirection = PdfWriter.RUN_DIRECTION_LTR,
            HorizontalAlignment = align,
            VerticalAlignment = Element.ALIGN_MIDDLE,
            Padding = 5,
            BorderColor = new BaseColor(208, 230, 255)
        };
        if (bg != null) c.BackgroundColor = bg;
        return c;
    }

    /// <summary>
    /// Writes the PDF, tries to open it and returns the full path of the written file. Settings are
    /// read fresh on every call, so a changed setting applies to the next report.
    /// </summary>
    public string BuildReport(ReportData d)
    {
        var db = new DatabaseService();
        // Preprinted stationery already carries the lab identity, so we skip the on-page
        // letterhead (logo / name / address / phone) and start the content at the top margin.
        bool preprinted = db.GetSetting("header_mode", "program") == "preprinted";
        string labName = db.GetSetting("lab_name", "");
        string labAddress = db.GetSetting("lab_address", "");
        string labPhone = db.GetSetting("lab_phone", "");
        float headerMm = 30f, footerMm = 20f;
        // An empty or non-numeric setting keeps the 30 or 20 mm default.
        if (!float.TryParse(db.GetSetting("header_mm", "30"), NumberStyles.Any, CultureInfo.InvariantCulture, out headerMm)) headerMm = 30f;
        if (!float.TryParse(db.GetSetting("footer_mm", "20"), NumberStyles.Any, CultureInfo.InvariantCulture, out footerMm)) footerMm = 20f;

        // A timestamp to the second gives each report its own name; two reports in the same second
        // share a name, and FileMode.Create replaces the earlier file.
        var fileName = "VelroNo_Report_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".pdf";
        var path = Path.Combine(ReportService.ReportsFolder, fileName);

        // Side margins are 32 pt; top and bottom are a 20 pt base plus the configured height. With
        // the defaults, 30 mm gives 20 + 30 × 2.83465 ≈ 105 pt on top and 20 mm gives ≈ 76.7 pt at
        // the bottom, reserved on every page.
        using var doc = new Document(PageSize.A4, 32, 32, 20 + headerMm * MmPt, 20 + footerMm * MmPt);
        using var fs = new FileStream(path, FileMode.Create);
        // The writer is attached before Open so the document has an output to write to.
        var writer = PdfWriter.GetInstance(doc, fs);
        doc.Open();

        // The letterhead appears only on plain paper and only when a lab name is set; an address
        // or phone alone does not bring it in.
        if (!preprinted && labName.Length > 0)
            doc.Add(BuildLabHeader(labName, labAddress, labPhone));

        doc.Add(RtlBlock(d.PeriodLabel, _title, align: Element.ALIGN_CENTER, spacingAfter: 3));
        doc.Add(RtlBlock("تاريخ الاصدار: " + DateTime.Now.ToString("yyyy-MM-dd hh:mm tt"), _small, align: Element.ALIGN_CENTER, spacingAfter: 12));

        doc.Add(SectionTitle("الملخص التشغيلي"));
        // Label/value table at 72% of the page width, with the label column twice as wide as the
        // value column. Rows alternate shading through the flag passed to AddStatRow, starting
        // unshaded.
        var stats = new PdfPTable(2) { WidthPercentage = 72f };
        stats.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
        stats.HorizontalAlignment = Element.ALIGN_CENTER;
        stats.SetWidths(new float[] { 2f, 1f });
        stats.AddCell(RtlCell("البند", _header, PrimaryBlue, Element.ALIGN_CENTER));
        stats.AddCell(RtlCell("القيمة", _header, PrimaryBlue, Element.ALIGN_CENTER));
        AddStatRow(stats, "عدد الزيارات", d.TotalVisits, false);
        AddStatRow(stats, "عدد المرضى", d.UniquePatients, true);
        AddStatRow(stats, "زيارات الدم", d.BloodVisits, false);
        AddStatRow(stats, "زيارات البول", d.UrineVisits, true);
        AddStatRow(stats, "زيارات البراز", d.StoolVisits, false);
        AddStatRow(stats, "مجموع التحاليل", d.TotalTests, true);
        AddStatRow(stats, "النتائج الشاذة", d.AbnormalResults, false);
        AddStatRow(stats, "عدد الفواتير", d.InvoiceCount, true);
        stats.SpacingAfter = 16f;
        doc.Add(stats);

        doc.Add(SectionTitle("الملخص المالي (" + d.Currency + ")"));
        var money = new PdfPTable(2) { WidthPercentage = 72f };
        money.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
        money.HorizontalAlignment = Element.ALIGN_CENTER;
        money.SetWidths(new float[] { 2f, 1f });
        money.AddCell(RtlCell("البند", _header, PrimaryBlue, Element.ALIGN_CENTER));
        money.AddCell(RtlCell("القيمة", _header, PrimaryBlue, Element.ALIGN_CENTER));
        // A null background leaves the cell unfilled.
        AddMoneyRow(money, "المجموع قبل الخصم", d.TotalBeforeDiscount, d.Currency, null);
        AddMoneyRow(money, "مجموع الخصم", d.TotalDiscount, d.Currency, null);
        AddMoneyRow(money, "المبلغ المستحق", d.TotalDue, d.Currency, LightGray);
        AddMoneyRow(money, "المبلغ المدفوع", d.TotalPaid, d.Currency, new BaseColor(220, 245, 227));
        // The remaining amount gets a pink background when above zero; zero or negative shows the
        // same gray as the due row.
        AddMoneyRow(money, "المبلغ المتبقي", d.TotalRemaining, d.Currency, d.TotalRemaining > 0 ? new BaseColor(255, 224, 224) : LightGray);
        money.SpacingAfter = 16f;
        doc.Add(money);

        // Most-requested tests for the period (only shown when there is data).
        if (d.TopTests.Count > 0)
        {
            doc.Add(SectionTitle("اكثر التحاليل طلبا"));
            // No run direction is set on this table, so it lays out left to right with Test on the
            // left.
            var tests = new PdfPTable(2) { WidthPercentage = 72f };
            tests.HorizontalAlignment = Element.ALIGN_CENTER;
            tests.SetWidths(new float[] { 2f, 1f });
            tests.AddCell(LtrCell("Test", _header, PrimaryBlue));
            tests.AddCell(LtrCell("Count", _header, PrimaryBlue));
            // Shading alternates per row, first row unshaded; rows print in list order, with no
            // sorting here.
            bool shaded = false;
            foreach (var (test, count) in d.TopTests)
            {
                var bg = shaded ? LightGray : null;
                tests.AddCell(LtrCell(test, _normal, bg, Element.ALIGN_LEFT));
                tests.AddCell(LtrCell(count.ToString(), _bold, bg));
                shaded = !shaded;
            }
            tests.SpacingAfter = 16f;
            doc.Add(tests);
        }

        // Per-visit detail table: each visit (patient) with its total / paid / remaining.
        if (d.Visits.Count > 0)
        {
            // The heading carries the row count, e.g. 42 visits gives "(42)".
            doc.Add(SectionTitle("تفاصيل الزيارات (" + d.Visits.Count.ToString() + ")"));
            // columns: # | Patient | Type | Date | Tests | Paid | Remaining
            var det = new PdfPTable(7) { WidthPercentage = 100f };
            // With RTL run direction the first column, the visit number, sits at the right edge of
            // the page.
            det.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
            // Relative widths in column order; the patient name gets the widest share, 2.4 of a
            // total of 9.0.
            det.SetWidths(new float[] { 0.7f, 2.4f, 1.1f, 1.7f, 0.9f, 1.1f, 1.1f });
            // Marks the first row as the header, so iText repeats it at the top of each page the
            // table spans.
            det.HeaderRows = 1;
            det.AddCell(RtlCell("رقم", _header, PrimaryBlue, Element.ALIGN_CENTER));
            det.AddCell(RtlCell("اسم المريض", _header, PrimaryBlue, Element.ALIGN_CENTER));
            det.AddCell(RtlCell("النوع", _header, PrimaryBlue, Element.ALIGN_CENTER));
            det.AddCell(RtlCell("التاريخ", _header, PrimaryBlue, Element.ALIGN_CENTER));
            det.AddCell(RtlCell("تحاليل", _header, PrimaryBlue, Element.ALIGN_CENTER));
            det.AddCell(RtlCell("المدفوع", _header, PrimaryBlue, Element.ALIGN_CENTER));
            det.AddCell(RtlCell("المتبقي", _header, PrimaryBlue, Element.ALIGN_CENTER));
            bool shaded = false;
            foreach (var v in d.Visits)
            {
                var bg = shaded ? LightGray : null;
                det.AddCell(RtlCell(v.VisitId.ToString(), _normal, bg, Element.ALIGN_CENTER));
                det.AddCell(RtlCell(v.PatientName, _normal, bg, Element.ALIGN_RIGHT));
                det.AddCell(RtlCell(v.VisitType, _normal, bg, Element.ALIGN_CENTER));
                det.AddCell(RtlCell(v.DateText, _small, bg, Element.ALIGN_CENTER));
                det.AddCell(RtlCell(v.TestsCount.ToString(), _normal, bg, Element.ALIGN_CENTER));
                det.AddCell(RtlCell(v.PaidText, _normal, bg, Element.ALIGN_CENTER));
                // Visits still owing money get a bold red figure, with a new Font made for each
                // such row; zero or negative remaining keeps the normal font.
                var remFont = v.Remaining > 0 ? new Font(_base, 9.5f, Font.BOLD, RedColor) : _normal;
                det.AddCell(RtlCell(v.RemainingText, remFont, bg, Element.ALIGN_CENTER));
                shaded = !shaded;
            }
            // The total row spans the first five columns, so its last two cells sit under Paid and
            // Remaining. Those figures come from TotalPaid and TotalRemaining, not from summing
            // the rows above.
            var sumCell = RtlCell("المجموع", _bold, LightBlue, Element.ALIGN_CENTER);
            sumCell.Colspan = 5;
            det.AddCell(sumCell);
            det.AddCell(RtlCell(d.TotalPaid.ToString("0.##"), _bold, LightBlue, Element.ALIGN_CENTER));
            // Total remaining is red when above zero, dark blue otherwise.
            det.AddCell(RtlCell(d.TotalRemaining.ToString("0.##"), new Font(_base, 10f, Font.BOLD, d.TotalRemaining > 0 ? RedColor : DarkBlue), LightBlue, Element.ALIGN_CENTER));
            doc.Add(det);
        }
        // The product tagline is also left off preprinted paper.
        if (!preprinted)
            doc.Add(new Paragraph("VelroNo - Smart Lab Management", _small) { Alignment = Element.ALIGN_CENTER, SpacingBefore = 14 });

        // Closing completes the PDF on disk before the shell is asked to open it; an exception
        // anywhere above leaves the method before OpenFile runs.
        doc.Close();
        writer.Close();
        OpenFile(path);
        return path;
    }

    /// <summary>
    /// Section headings are 12 pt bold blue, right aligned, with 6 pt of space below.
    /// </summary>
    private PdfPTable SectionTitle(string text) => RtlBlock(text, new Font(_base, 12f, Font.BOLD, PrimaryBlue), Element.ALIGN_RIGHT, 6);

    // Standalone full-width RTL block used for titles and headings.
    private static PdfPTable RtlBlock(string text, Font font, int align = Element.ALIGN_RIGHT, float spacingAfter = 6)
    {
        // A one-cell borderless table carries the RTL run direction for the text; zero padding
        // plus 2 pt at the bottom keeps the heading close to what follows.
        var t = new PdfPTable(1) { WidthPercentage = 100f, RunDirection = PdfWriter.RUN_DIRECTION_RTL };
        t.AddCell(new PdfPCell(new Phrase(text ?? string.Empty, font))
        {
            Border = 0,
            RunDirection = PdfWriter.RUN_DIRECTION_RTL,
            HorizontalAlignment = align,
            Padding = 0,
            PaddingBottom = 2
        });
        t.SpacingAfter = spacingAfter;
        return t;
    }

    /// <summary>
    /// The caller passes the shading flag for each row, so the alternation follows the call order
    /// in BuildReport.
    /// </summary>
    private void AddStatRow(PdfPTable t, string label, int value, bool shaded)
    {
        var bg = shaded ? LightGray : null;
        t.AddCell(RtlCell(label, _bold, bg, Element.ALIGN_RIGHT));
        // Values print larger than labels, at 11 pt bold dark blue, with a new Font per row.
        t.AddCell(RtlCell(value.ToString(), new Font(_base, 11, Font.BOLD, DarkBlue), bg, Element.ALIGN_CENTER));
    }

    private void AddMoneyRow(PdfPTable t, string label, double value, string currency, BaseColor bg)
    {
        t.AddCell(RtlCell(label, _bold, bg, Element.ALIGN_RIGHT));
        // Amount with up to two decimals, a space and the currency code, e.g. 2500.5 with IQD
        // prints "2500.5 IQD".
        t.AddCell(RtlCell(value.ToString("0.##") + " " + currency, _bold, bg, Element.ALIGN_CENTER));
    }

    /// <summary>
    /// Builds the letterhead as nested tables: an inner block with logo or initial, lab name,
    /// optional specialty and a coloured rule, then a two-column contact bar. Reads its own logo,
    /// specialty and template settings.
    /// </summary>
    private PdfPTable BuildLabHeader(string name, string address, string phone)
    {
        var db = new DatabaseService();
        string logoPath = db.GetSetting("logo_path", "");
        string specialty = db.GetSetting("lab_specialty", "");
        int tpl = 1;
        // A non-numeric value leaves tpl at 0 after TryParse, which the range check turns into 1,
        // as it does for 5 or a negative value.
        int.TryParse(db.GetSetting("report_template", "1"), out tpl);
        if (tpl < 1 || tpl > 4) tpl = 1;

        // Each template picks a main colour for the rule, initial badge and address cell, plus a
        // darker one for the phone cell; template 1 and any clamped value use the blue pair.
        var (primaryColor, footerColor) = tpl switch
        {
            2 => (new BaseColor(39, 174, 96), new BaseColor(30, 139, 74)),
            3 => (new BaseColor(108, 61, 181), new BaseColor(74, 32, 128)),
            4 => (new BaseColor(44, 62, 80), new BaseColor(26, 37, 47)),
            _ => (new BaseColor(26, 106, 191), new BaseColor(18, 80, 150))
        };

        var outer = new PdfPTable(1) { WidthPercentage = 100 };
        var inner = new PdfPTable(1) { WidthPercentage = 100 };

        // Logo or initial letter centered
        PdfPCell imgCell;
        // The logo is used only when a path is set and the file exists; a file that cannot be
        // loaded as an image falls back to the initial badge through the catch.
        if (logoPath.Length > 0 && File.Exists(logoPath))
        {
            try
            {
                var img = Image.GetInstance(logoPath);
                // Fits the image inside a 60 × 60 pt box while keeping its aspect ratio.
                img.ScaleToFit(60, 60);
                img.Alignment = Element.ALIGN_CENTER;
                imgCell = new PdfPCell(img) { Border = 0, HorizontalAlignment = Element.ALIGN_CENTER, PaddingTop = 10, PaddingBottom = 4 };
            }
            catch { imgCell = MakeInitialCell(name, primaryColor); }
        }
        else
        {
            imgCell = MakeInitialCell(name, primaryColor);
        }
        inner.AddCell(imgCell);

        // Lab name centered
        inner.AddCell(new PdfPCell(new Phrase(name, new Font(_base, 18f, Font.BOLD, new BaseColor(26, 58, 106)))) { Border = 0, RunDirection = PdfWriter.RUN_DIRECTION_RTL, HorizontalAlignment = Element.ALIGN_CENTER, PaddingBottom = 2 });

        // Specialty centered
        if (specialty.Length > 0)
            inner.AddCell(new PdfPCell(new Phrase(specialty, new Font(_base, 10f, Font.NORMAL, new BaseColor(90, 122, 154)))) { Border = 0, RunDirection = PdfWriter.RUN_DIRECTION_RTL, HorizontalAlignment = Element.ALIGN_CENTER, PaddingBottom = 4 });

        // Primary color line under name
        inner.AddCell(new PdfPCell(new Phrase(" ")) { Border = Rectangle.BOTTOM_BORDER, BorderColorBottom = primaryColor, BorderWidthBottom = 2, FixedHeight = 4 });

        outer.AddCell(new PdfPCell(inner) { Border = 0, Padding = 0, BackgroundColor = BaseColor.WHITE });

        // Footer bar with contact info
        var footerTable = new PdfPTable(2) { WidthPercentage = 100 };
        // The phone cell takes 1 part and the address 2.2 parts of the width; the two leading
        // spaces move the text in from the cell edge.
        footerTable.SetWidths(new float[] { 1f, 2.2f });
        footerTable.AddCell(new PdfPCell(new Phrase("  " + phone, new Font(_base, 10f, Font.BOLD, BaseColor.WHITE)))
        {
            BackgroundColor = footerColor, Border = 0, HorizontalAlignment = Element.ALIGN_LEFT,
            VerticalAlignment = Element.ALIGN_MIDDLE, PaddingTop = 7, PaddingBottom = 7, PaddingLeft = 10
        });
        // The address is right aligned with RTL run direction, while the phone cell stays left to
        // right.
        footerTable.AddCell(new PdfPCell(new Phrase("  " + address, new Font(_base, 10f, Font.NORMAL, BaseColor.WHITE)))
        {
            BackgroundColor = primaryColor, Border = 0, RunDirection = PdfWriter.RUN_DIRECTION_RTL, HorizontalAlignment = Element.ALIGN_RIGHT,
            VerticalAlignment = Element.ALIGN_MIDDLE, PaddingTop = 7, PaddingBottom = 7, PaddingRight = 10
        });
        // Zero padding lets the bar reach the full width of the outer table.
        outer.AddCell(new PdfPCell(footerTable) { Border = 0, Padding = 0 });
        outer.SpacingAfter = 10;
        return outer;
    }

    /// <summary>
    /// Fallback for a missing or unreadable logo: a coloured square 52 pt high showing the first
    /// character of the name, centred by blank side cells in a 2:1:2 table.
    /// </summary>
    private PdfPCell MakeInitialCell(string name, BaseColor primary)
    {
        // An empty name uses a fixed fallback letter instead.
        string initial = name.Length > 0 ? name.Substring(0, 1) : "م";
        var imgTable = new PdfPTable(3) { WidthPercentage = 100 };
        imgTable.SetWidths(new float[] { 2f, 1f, 2f });
        imgTable.AddCell(new PdfPCell(new Phrase(" ")) { Border = 0 });
        imgTable.AddCell(new PdfPCell(new Phrase(initial, new Font(_base, 24f, Font.BOLD, BaseColor.WHITE)))
        {
            BackgroundColor = primary, Border = 0, HorizontalAlignment = Element.ALIGN_CENTER,
            VerticalAlignment = Element.ALIGN_MIDDLE, FixedHeight = 52, PaddingTop = 6
        });
        imgTable.AddCell(new PdfPCell(new Phrase(" ")) { Border = 0 });
        return new PdfPCell(imgTable) { Border = 0, Padding = 0, PaddingTop = 8 };
    }

    /// <summary>
    /// Hands the file to the shell so the default viewer opens it; any failure is ignored, and
    /// BuildReport still returns the path.
    /// </summary>
    private static void OpenFile(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch { }
    }
}
