/*
 * Builds PDF documents for a lab with iTextSharp: blood, urine and stool reports, small tube
 * labels carrying a Code 128 barcode, and invoices. Each public Print method gets a file path in
 * the desktop reports folder and reads the print settings from the database. It then opens a
 * Document whose top and bottom margins come from those settings, adds an optional lab header or
 * PDF background, a title, a patient block and a content table, closes the document and passes the
 * file to the shell to open or print. Fonts are built once per instance from one base font, while
 * settings, template colors, reference ranges and doctor names are read again on every call.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using VelroNo.Shared.Database;
using VelroNo.Shared.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ZXing;
using ZXing.Common;
using Result = VelroNo.Shared.Models.Result;

namespace VelroNo.Shared.Pdf
{
    /// <summary>
    /// The only instance state is the set of readonly fonts made in the constructor, so one
    /// instance can produce several documents one after another.
    /// </summary>
    public class PdfService
    {
        // Template colors
        private static readonly BaseColor T1Primary   = new(26, 106, 191);   // #1a6abf
        /// <summary>
        /// Each template has three colors, which TemplateColors returns together. Primary is used
        /// for titles, letter badges, dividers and label bars. Light is the background of the
        /// patient block and the urine section headers. Footer is passed to the page footer event.
        /// </summary>
        private static readonly BaseColor T1Light     = new(214, 233, 255);  // #d6e9ff
        private static readonly BaseColor T1Footer    = new(18, 80, 150);    // #125096

        /// <summary>
        /// Template 2's light color also backs the stool report's microscopic section whatever
        /// template is selected, just as T1Light backs that report's biochemical section.
        /// </summary>
        private static readonly BaseColor T2Primary   = new(39, 174, 96);    // #27ae60 green
        private static readonly BaseColor T2Light     = new(216, 245, 224);  // #d8f5e0
        private static readonly BaseColor T2Footer    = new(30, 139, 74);

        private static readonly BaseColor T3Primary   = new(108, 61, 181);   // #6c3db5 purple
        private static readonly BaseColor T3Light     = new(237, 228, 255);  // #ede4ff
        private static readonly BaseColor T3Footer    = new(74, 32, 128);

        private static readonly BaseColor T4Primary   = new(44, 62, 80);     // #2c3e50 dark
        private static readonly BaseColor T4Light     = new(232, 236, 240);  // #e8ecf0
        private static readonly BaseColor T4Footer    = new(26, 37, 47);

        /// <summary>
        /// These colors do not depend on the template: LightGray for category rows and the invoice
        /// total, LightPink for the parasitology header, RedText and BlueText for high and low
        /// results, and GrayText for the small gray font.
        /// </summary>
        private static readonly BaseColor LightGray   = new(232, 232, 232);
        private static readonly BaseColor LightPink   = new(253, 224, 232);
        private static readonly BaseColor RedText     = new(192, 42, 42);
        private static readonly BaseColor BlueText    = new(26, 90, 192);
        private static readonly BaseColor GrayText    = new(144, 144, 144);
        private static readonly BaseColor White       = BaseColor.WHITE;

        public static string DeveloperName { get; set; } = "VelroNo Software";

        static PdfService()
        {
            // On .NET Core and later, code-page encodings such as Windows-1252 are not available
            // until this provider is registered. The Helvetica fallback in LoadArial asks for
            // CP1252, so this registration must happen before any instance loads its font.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Every font below shares this one BaseFont. Changing the loaded typeface therefore
        /// changes every piece of text in every document.
        /// </summary>
        private readonly BaseFont _base;
        private readonly Font _title, _header, _normal, _bold, _small, _smallGray;
        private readonly Font _redBold, _blueBold;
        private readonly Font _white12Bold, _white10, _white9;

        /// <summary>
        /// The constructor builds each fixed-size, fixed-color font once. Only fonts whose color
        /// depends on the template or the label size are created inside the Print methods.
        /// </summary>
        public PdfService()
        {
            _base = LoadArial();
            _title      = new Font(_base, 14, Font.BOLD,  BaseColor.WHITE);
            _header     = new Font(_base, 11, Font.BOLD,  BaseColor.BLACK);
            _normal     = new Font(_base, 10, Font.NORMAL, BaseColor.BLACK);
            _bold       = new Font(_base, 10, Font.BOLD,  BaseColor.BLACK);
            _small      = new Font(_base,  8, Font.NORMAL, BaseColor.BLACK);
            _smallGray  = new Font(_base,  8, Font.NORMAL, GrayText);
            _redBold    = new Font(_base, 10, Font.BOLD,  RedText);
            _blueBold   = new Font(_base, 10, Font.BOLD,  BlueText);
            _white12Bold= new Font(_base, 12, Font.BOLD,  White);
            _white10    = new Font(_base, 10, Font.NORMAL, White);
            _white9     = new Font(_base,  9, Font.NORMAL, White);
        }

        /// <summary>
        /// Only one fixed Windows font path is checked. When that file exists, IDENTITY_H with
        /// EMBEDDED stores Unicode glyphs in the PDF, which Arabic names and labels need. The
        /// Helvetica fallback uses CP1252 and is not embedded, so characters outside that code page
        /// cannot be drawn with it.
        /// </summary>
        private static BaseFont LoadArial()
        {
            // Try to find Arial TTF
            string[] paths = { @"C:\Windows\Fonts\arial.ttf" };
            foreach (var p in paths)
                if (File.Exists(p))
                    return BaseFont.CreateFont(p, BaseFont.IDENTITY_H, BaseFont.EMBEDDED);
            // Fallback to Helvetica with Latin encoding
            return BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
        }

        // ── Load print settings from DB ───────────────────────────
        private class PrintSettings
        {
            /// <summary>
            /// The initial values here are the ones a report uses when the database cannot be read.
            /// Template 1 means the blue set, with a 30 mm header and a 20 mm footer.
            /// </summary>
            public bool PrePrinted;
            public string LabName = string.Empty;
            public string Specialty = string.Empty;
            public string Address = string.Empty;
            public string Phone   = string.Empty;
            public string LogoPath = string.Empty;
            public int Template = 1;        // 1=Blue, 2=Green, 3=Purple, 4=Dark
            /// <summary>
            /// After LoadPrintSettings runs, HeaderMm is always between 0 and 80 and FooterMm
            /// between 0 and 60. The Print methods turn both into points to size the page margins.
            /// </summary>
            public float HeaderMm = 30;     // top margin mm
            public float FooterMm  = 20;    // bottom margin mm
            public string TemplatePdfPath = string.Empty;  // لو فيه PDF template
        }

        /// <summary>
        /// This is one invoice line. PrintInvoice sums Price into the subtotal and prints Name as
        /// it is, with no direction set.
        /// </summary>
        public class InvoiceItem
        {
            public double Price { get; set; }
            public string Name { get; set; } = string.Empty;
        }

        // 1 mm ≈ 2.83465 PostScript points
        private const float MmPt = 2.83465f;

        /// <summary>
        /// All database reads share one try block. If a read throws partway through, the fields
        /// already read keep their values, the rest keep their defaults, and the exception is
        /// swallowed. A partly filled settings object is still returned, so a report is always
        /// produced.
        /// </summary>
        private static PrintSettings LoadPrintSettings()
        {
            var ps = new PrintSettings();
            try
            {
                var db = new DatabaseService();
                // Only the exact value "preprinted" turns this on. When it is on, none of the
                // Print methods draws a lab header or adds the footer page event, so the paper's
                // own printed header shows through the reserved margins.
                ps.PrePrinted = db.GetSetting("header_mode", "program") == "preprinted";
                ps.LabName    = db.GetSetting("lab_name",    "");
                ps.Specialty  = db.GetSetting("lab_specialty","");
                ps.Address    = db.GetSetting("lab_address", "");
                ps.Phone      = db.GetSetting("lab_phone",   "");
                ps.LogoPath   = db.GetSetting("logo_path",   "");
                int template = 1;
                // A stored template number that does not parse, or falls outside 1 to 4, leaves
                // Template at 1. For example, "5" or "abc" both give the blue set.
                if (int.TryParse(db.GetSetting("report_template", "1"), out template) && template >= 1 && template <= 4)
                    ps.Template = template;
                ps.TemplatePdfPath = db.GetSetting("template_pdf_path", "");
                // Parsing uses the invariant culture, so "12.5" is read the same way on every
                // machine. Values out of range are clamped rather than rejected: 100 becomes 80
                // and -5 becomes 0. A value that does not parse keeps the default.
                float hmm; if (float.TryParse(db.GetSetting("header_mm","30"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out hmm)) ps.HeaderMm = Math.Clamp(hmm, 0f, 80f);
                float fmm; if (float.TryParse(db.GetSetting("footer_mm","20"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out fmm)) ps.FooterMm = Math.Clamp(fmm, 0f, 60f);
            }
            catch { }
            return ps;
        }

        // Returns (primary, light, footer) colors for selected template
        private static (BaseColor primary, BaseColor light, BaseColor footer) TemplateColors(int t) => t switch
        {
            2 => (T2Primary, T2Light, T2Footer),
            3 => (T3Primary, T3Light, T3Footer),
            4 => (T4Primary, T4Light, T4Footer),
            _ => (T1Primary, T1Light, T1Footer)
        };

        // ── Lab Header ────────────────────────────────────────────
        private PdfPTable BuildLabHeader(PrintSettings ps, PdfWriter writer)
        {
            // The header is built as nested one-column tables: a logo cell, a name row, an
            // optional specialty row and a divider. All of these sit in one white cell, which is
            // wrapped twice so the whole block spans the page width and leaves 10 pt below it.
            var (primary, lightBg, _) = TemplateColors(ps.Template);
            var outer = new PdfPTable(1) { WidthPercentage = 100 };

            // اسم المعمل تحت الشعار — في نفس الخلية
            var inner = new PdfPTable(1) { WidthPercentage = 100 };

            // Logo أول في الخلية — توسيط دقيق
            var logoCell = BuildLogoCellCentered(ps, primary);
            // BuildLogoCellCentered always returns a cell, either an image or a letter badge. The
            // logo row is therefore always present, even when no logo file is configured.
            inner.AddCell(logoCell);

            // اسم المعمل تحت الشعار بمسافة كبيرة
            var nameFont = new Font(_base, 20, Font.BOLD, new BaseColor(
                26,
                58, ps.Template == 3 ? 106 : ps.Template == 4 ? 37 : 106));
            // The name color's blue component is 37 for template 4 and 106 for every other
            // template. The specialty font always uses the same gray-blue, whatever the template.
            var specFont = new Font(_base, 10, Font.NORMAL, new BaseColor(90, 122, 154));

            var namePhrase = new Phrase();
            namePhrase.Add(new Chunk(ps.LabName, nameFont));
            // The name row is set right-to-left so iText shapes and orders Arabic text correctly.
            // Centering then keeps it in the middle either way.
            var nameCell = new PdfPCell(namePhrase) {
                Border=Rectangle.NO_BORDER, RunDirection=PdfWriter.RUN_DIRECTION_RTL,
                HorizontalAlignment=Element.ALIGN_CENTER, PaddingTop=4, PaddingBottom=2 };
            inner.AddCell(nameCell);

            // The specialty row is added only when text exists. An empty setting adds nothing, so
            // no blank gap appears.
            if (ps.Specialty.Length > 0)
            {
                var specCell = new PdfPCell(new Phrase(ps.Specialty, specFont)) {
                    Border=Rectangle.NO_BORDER, RunDirection=PdfWriter.RUN_DIRECTION_RTL,
                    HorizontalAlignment=Element.ALIGN_CENTER, PaddingBottom=4 };
                inner.AddCell(specCell);
            }

            // خط فاصل
            var divCell = new PdfPCell(new Phrase(" ")) {
                Border=Rectangle.BOTTOM_BORDER,
                BorderColorBottom=primary, BorderWidthBottom=2f,
                FixedHeight=4 };
            // The divider is a 4 pt cell whose only visible edge is a 2 pt bottom border in the
            // template's primary color.
            inner.AddCell(divCell);

            // أبيض تماماً بدون خطوط جنبية
            var innerCell = new PdfPCell(inner) { Border=0, Padding=0, BackgroundColor=White, PaddingTop=14, PaddingBottom=0 };
            // This cell gives the header 14 pt of top padding and a white background. The wrapper
            // below adds the 10 pt gap before the report title.
            outer.AddCell(innerCell);

            var wrapCell = new PdfPCell(outer) { Border=0, Padding=0 };
            var wrapper = new PdfPTable(1) { WidthPercentage = 100 };
            wrapper.AddCell(wrapCell);
            wrapper.SpacingAfter = 10;
            return wrapper;
        }

        // ── Apply PDF Template as background ─────────────────────
        private static bool ApplyPdfTemplate(PdfWriter writer, string templatePath, int pageNumber = 1)
        {
            // The first page of the template PDF is imported as a form and drawn at the origin on
            // DirectContentUnder, so it sits behind everything added later. The Print methods call
            // this once, right after Open, so it draws under the page current at that moment. A
            // page number above the template's page count falls back to page 1. Any failure
            // returns false, and the document then has no background.
            try
            {
                if (!File.Exists(templatePath)) return false;
                var reader = new iTextSharp.text.pdf.PdfReader(templatePath);
                if (pageNumber > reader.NumberOfPages) pageNumber = 1;
                var page = writer.GetImportedPage(reader, pageNumber);
                writer.DirectContentUnder.AddTemplate(page, 0, 0);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The method first tries the logo image. If the path is empty, the file is missing or
        /// iText cannot load it, it falls back to a colored letter badge.
        /// </summary>
        private PdfPCell BuildLogoCellCentered(PrintSettings ps, BaseColor primary)
        {
            // Logo image أولاً
            if (ps.LogoPath.Length > 0 && File.Exists(ps.LogoPath))
            {
                try {
                    // ScaleToFit keeps the aspect ratio inside a 64 by 64 pt box. For example, a
                    // 200 by 100 image becomes 64 by 32.
                    var img = iTextSharp.text.Image.GetInstance(ps.LogoPath);
                    img.ScaleToFit(64, 64);
                    img.Alignment = Element.ALIGN_CENTER;  // توسيط الصورة داخل الخلية
                    return new PdfPCell(img) { Border=0, HorizontalAlignment=Element.ALIGN_CENTER,
                        PaddingTop=6, PaddingBottom=4 };
                }
                catch { }
            }
            // Fallback: rounded letter badge
            var letter = ps.LabName.Length > 0 ? ps.LabName.Substring(0,1) : "م";
            // The badge shows the first character of the lab name. It uses a fixed Arabic letter
            // when the name is empty.
            var letterFont = new Font(_base, 26, Font.BOLD, White);

            // The badge has a fixed height of 56 pt and is filled with the template's primary
            // color, with the letter in white and centered.
            var badge = new PdfPCell(new Phrase(letter, letterFont)) {
                BackgroundColor = primary, Border = 0,
                HorizontalAlignment = Element.ALIGN_CENTER,
                VerticalAlignment   = Element.ALIGN_MIDDLE,
                FixedHeight = 56, PaddingTop = 8
            };
            // Center the badge in a 3-col layout
            var wrapTable = new PdfPTable(3) { WidthPercentage = 100 };
            // Column weights of 2:1:2 give the badge one fifth of the width, with equal blank
            // cells on each side. This keeps it centered without fixing its width.
            wrapTable.SetWidths(new float[]{2,1,2});
            wrapTable.AddCell(new PdfPCell(new Phrase(" ")) { Border=0 });
            wrapTable.AddCell(badge);
            wrapTable.AddCell(new PdfPCell(new Phrase(" ")) { Border=0 });
            return new PdfPCell(wrapTable) { Border=0, Padding=0, PaddingTop=4 };
        }

        // ── Patient Header ────────────────────────────────────────
        private PdfPTable BuildPatientHeader(int visitId, string name, DateTime date, int age,
            string gender, BaseColor lightColor, string ageUnit = "سنة")
        {
            // The referring doctor comes from the database for this visit and is not a parameter.
            // The print date is the current time, so it changes each time the report is generated.
            var doctorName = LookupDoctor(visitId);
            var printDate = DateTime.Now;
            // 4-column table: [EN label][EN value][EN label][EN value]
            var t = new PdfPTable(4) { WidthPercentage=100 };
            // The table has four columns arranged as two label and value pairs per row. Its six
            // rows therefore fill three lines of the table.
            t.SetWidths(new float[] { 1.1f, 2.4f, 1.1f, 2.4f });

            t.AddCell(LtrCell("Name",       _bold,   lightColor));
            t.AddCell(RtlCell(name,         _normal, lightColor, Element.ALIGN_CENTER));
            t.AddCell(LtrCell("Patient ID", _bold,   lightColor));
            // D6 pads the visit number with zeros to at least six digits. For example, visit 42
            // prints as 000042.
            t.AddCell(LtrCell(visitId.ToString("D6"), _normal, lightColor, Element.ALIGN_CENTER));
            // The Arabic unit word chooses the English unit. Any unit other than the day and month
            // words counts as years. For example, age 1 with the month word gives "1 Month", and
            // age 3 with the default unit gives "3 Years".
            string ageDisplay = ageUnit switch {
                "يوم"  => age + (age==1 ? " Day"   : " Days"),
                "شهر"  => age + (age==1 ? " Month" : " Months"),
                _       => age + (age==1 ? " Year"  : " Years")
            };
            t.AddCell(LtrCell("Sex / Age",  _bold,   lightColor));
            // This cell is right-to-left because the gender text may be Arabic. It repeats the
            // LtrCell styling by hand so that the direction can be set.
            t.AddCell(new PdfPCell(new Phrase(gender + " / " + ageDisplay, _normal))
                { HorizontalAlignment=Element.ALIGN_CENTER, VerticalAlignment=Element.ALIGN_MIDDLE,
                  RunDirection=PdfWriter.RUN_DIRECTION_RTL, Padding=5,
                  BorderColor=new BaseColor(192,192,192), BackgroundColor=lightColor });
            t.AddCell(LtrCell("Visit Date", _bold,   lightColor));
            // "hh:mm tt" is a 12-hour time followed by the current culture's AM or PM designator.
            // The two spaces separate the date from the time.
            t.AddCell(LtrCell(date.ToString("dd/MM/yyyy  hh:mm tt"), _normal, lightColor, Element.ALIGN_CENTER));
            t.AddCell(LtrCell("Referred By",_bold,   lightColor));
            // A dash stands in when LookupDoctor returns an empty string. This happens when there
            // is no visit, no patient or no doctor, and also after an error.
            t.AddCell(RtlCell(doctorName.Length > 0 ? doctorName : "—", _normal, lightColor, Element.ALIGN_CENTER));
            t.AddCell(LtrCell("Print Date", _bold,   lightColor));
            t.AddCell(LtrCell(printDate.ToString("dd/MM/yyyy  hh:mm tt"), _normal, lightColor, Element.ALIGN_CENTER));

            t.SpacingAfter = 10;
            return t;
        }

        /// <summary>
        /// Every null link from the visit to the patient to the doctor field ends in an empty
        /// string, as does any exception thrown by the database. The header therefore never fails
        /// because of the doctor lookup.
        /// </summary>
        private static string LookupDoctor(int visitId)
        {
            try
            {
                var db = new DatabaseService();
                var visit = db.GetVisitById(visitId);
                return visit?.Patient?.Doctor?.Trim() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        // ── Auto report title from test categories ────────────────
        private static string BuildReportTitle(List<Result> results)
        {
            // Results without a TestConfig are ignored. The checks below run in a fixed order and
            // the first one that matches wins. For example, if both "CBC" and "Lipid" categories
            // are present, the title is COMPLETE BLOOD COUNT.
            var cats = results.Where(r => r.TestConfig != null)
                              .Select(r => r.TestConfig.Category).Distinct().ToList();
            if (cats.Any(c => c.Contains("CBC") || c.Contains("Hematology")))
                return "COMPLETE BLOOD COUNT";
            if (cats.Any(c => c.Contains("Hormone") || c.Contains("Immunoassay")))
                return "HORMONES PROFILE";
            if (cats.Any(c => c.Contains("Chemistry") || c.Contains("Biochem")))
                return "BIOCHEMISTRY PROFILE";
            if (cats.Any(c => c.Contains("Serology") || c.Contains("Immunology")))
                return "SEROLOGY PROFILE";
            if (cats.Any(c => c.Contains("Lipid")))
                return "LIPID PROFILE";
            // When none of the keywords match, a single distinct category becomes the title in
            // upper case. Two or more unmatched categories, or no results at all, give "LAB
            // RESULTS".
            if (cats.Count == 1) return cats[0].ToUpper();
            return "LAB RESULTS";
        }

        // ── Rich Condition-Aware Range Display ───────────────────
        private PdfPCell BuildMultiRangeCell(TestConfig test, List<TestRange> ranges,
            string gender, int ageYears)
        {
            // With no stored ranges, the test's own NormalRangeDisplay text is shown instead.
            if (ranges.Count == 0)
                return LtrCell(test.NormalRangeDisplay, _small, null, Element.ALIGN_CENTER);

            // Ranges are listed in ascending Specificity. The matched range is the one with the
            // highest Specificity among those whose gender is empty or equal ignoring case, whose
            // AgeFrom is 0 or at most the age, and whose AgeTo is 0, at least 200, or at least the
            // age. For example, a 30-year-old male matches both a generic range and a male range
            // from 18 to 0; the more specific of the two is marked.
            var sorted = ranges.OrderBy(r => r.Specificity).ToList();

            // Single range
            if (sorted.Count == 1)
            {
                // A single range is shown as bare numbers with no label or marker, even if its
                // gender or age does not fit the patient.
                var r = sorted[0];
                // The "0.##" format drops trailing zeros and rounds to two decimals. For example,
                // 4.0 gives "4", 3.5 gives "3.5" and 12.345 gives "12.35", so the cell shows "4 -
                // 12.35".
                var txt = r.RMin.ToString("0.##") + " - " + r.RMax.ToString("0.##");
                return LtrCell(txt, _small, null, Element.ALIGN_CENTER);
            }

            // Find matched range
            var matched = sorted.Where(r =>
                (r.Gender.Length == 0  || r.Gender.Equals(gender, StringComparison.OrdinalIgnoreCase)) &&
                (r.AgeFrom <= 0        || ageYears >= r.AgeFrom) &&
                (r.AgeTo   <= 0 || r.AgeTo >= 200 || ageYears <= r.AgeTo))
            .OrderByDescending(r => r.Specificity).FirstOrDefault();

            // Build the range list
            var phrase = new Phrase();

            // Every range becomes one bullet line. The match is found by comparing Id, so the
            // arrow and bold blue font go to exactly the line whose Id equals the matched range's
            // Id.
            foreach (var r in sorted)
            {
                bool isMatch = matched != null && r.Id == matched.Id;
                // The label is chosen in this order: the condition text first, then the gender,
                // then "Normal". Only the Arabic word for male becomes "Male"; any other non-empty
                // gender is printed as "Female".
                string cat = r.Condition.Length > 0 ? r.Condition
                           : r.Gender.Length > 0    ? (r.Gender == "ذكر" ? "Male" : "Female")
                           : "Normal";
                string rng = r.RMin.ToString("0.##") + " - " + r.RMax.ToString("0.##");
                string line = "• " + cat + " - (" + rng + ")";
                if (isMatch) line += " ←";

                // A new bold blue 8 pt font is created for the matched line. Every other line uses
                // the shared _small font.
                var font = isMatch
                    ? new Font(_base, 8, Font.BOLD,   BlueText)
                    : _small;
                phrase.Add(new Chunk(line + Environment.NewLine, font));
            }

            // The cell is left-aligned so the bullet lines start at the same edge. Each line ends
            // with a newline, which leaves a trailing break after the last one.
            return new PdfPCell(phrase)
            {
                HorizontalAlignment = Element.ALIGN_LEFT,
                VerticalAlignment   = Element.ALIGN_MIDDLE,
                Padding = 4,
                BorderColor = new BaseColor(192,192,192)
            };
        }

        // RTL cell (Arabic text only)
        private PdfPCell RtlCell(string text, Font font, BaseColor? bg = null, int align = Element.ALIGN_RIGHT)
        {
            // Set right-to-left so Arabic text is shaped. Otherwise the padding, vertical
            // centering and gray border are the same as LtrCell, so both kinds of cell look alike
            // in one table.
            var cell = new PdfPCell(new Phrase(text, font))
            {
                RunDirection = PdfWriter.RUN_DIRECTION_RTL,
                HorizontalAlignment = align,
                VerticalAlignment = Element.ALIGN_MIDDLE,
                Padding = 5,
                BorderColor = new BaseColor(192, 192, 192),
            };
            // With no background given, the cell keeps iText's default background and no fill is
            // set.
            if (bg != null) cell.BackgroundColor = bg;
            return cell;
        }

        // LTR cell (default - for English text)
        private PdfPCell LtrCell(string text, Font font, BaseColor? bg = null, int align = Element.ALIGN_LEFT)
        {
            // This is the default cell for labels, numbers and English text. It has no run
            // direction, so Arabic text in it is not shaped.
            var cell = new PdfPCell(new Phrase(text, font))
            {
                HorizontalAlignment = align,
                VerticalAlignment = Element.ALIGN_MIDDLE,
                Padding = 5,
                BorderColor = new BaseColor(192, 192, 192),
            };
            if (bg != null) cell.BackgroundColor = bg;
            return cell;
        }

        /// <summary>
        /// Each read builds the path to a folder on the current user's desktop and creates it.
        /// CreateDirectory does nothing when the folder already exists, so repeated reads are
        /// harmless.
        /// </summary>
        public static string ReportsFolder
        {
            get
            {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                var folder = Path.Combine(desktop, "VelroNo Reports");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        private static string TempPdfPath(string prefix, string patientName = "")
        {
            // Every character that is invalid in a file name on this platform is removed. For
            // example, a name of " A/B " is trimmed to "A/B" and then becomes "AB".
            var invalid = Path.GetInvalidFileNameChars();
            var safe    = patientName.Trim();
            foreach (var c in invalid) safe = safe.Replace(c.ToString(), "");
            string fileName;
            if (safe.Length > 0)
            {
                // Known prefixes are mapped to the Arabic word for the document type, and "Sfa"
                // maps to "SFA". Any other prefix appears in the file name as it is.
                var typeAr = prefix switch {
                    "Blood"   => "دم",
                    "Urine"   => "بول",
                    "Stool"   => "براز",
                    "Sfa"     => "SFA",
                    "Invoice" => "فاتورة",
                    "Label"   => "ليبل",
                    _         => prefix
                };
                var date = DateTime.Now.ToString("yyyy-MM-dd");
                // This gives names such as "AB - <type> - yyyy-MM-dd.pdf", with one name per
                // patient, type and day.
                fileName = $"{safe} - {typeAr} - {date}.pdf";
            }
            else
            {
                // Without a usable name, the file name uses the tick count so that successive
                // files do not collide. Named files repeat for the same patient, type and day, and
                // the earlier file is replaced.
                fileName = $"VelroNo_{prefix}_{DateTime.Now.Ticks}.pdf";
            }
            var path = Path.Combine(ReportsFolder, fileName);
            // An earlier file still open in a viewer cannot be replaced; the new one then takes
            // the time in its name.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { path = Path.Combine(ReportsFolder, $"{Path.GetFileNameWithoutExtension(fileName)} {DateTime.Now:HHmmss}.pdf"); }
            return path;
        }

        /// <summary>
        /// The destination is read from the database each time. When the read fails, the file is
        /// opened for preview.
        /// </summary>
        private static void OpenAndScheduleDelete(string path)
        {
            bool direct = false;
            string printer = string.Empty;
            try
            {
                var db = new DatabaseService();
                // Only the exact setting "direct" sends the file to a printer. Any other value,
                // including the default, opens it in the default viewer.
                direct  = db.GetSetting("print_output", "preview") == "direct";
                printer = db.GetSetting("printer_name", "");
            }
            catch { }
            try
            {
                if (direct)
                {
                    // UseShellExecute lets the file's registered handler carry out the "print" or
                    // "printto" verb. "printto" is used only when a printer name is set.
                    var psi = new ProcessStartInfo(path) {
                        UseShellExecute = true,
                        Verb            = printer.Length > 0 ? "printto" : "print",
                        CreateNoWindow  = true,
                        WindowStyle     = ProcessWindowStyle.Hidden
                    };
                    // The printer name is quoted so that a name containing spaces reaches the
                    // handler as one argument.
                    if (printer.Length > 0) psi.Arguments = "\"" + printer + "\"";
                    Process.Start(psi);
                }
                else
                {
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
            }
            catch
            {
                // If printing or opening throws, the file is opened once more as a plain preview.
                // A failure there is ignored, and the path is still returned by the caller.
                try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
            }
            // The deletion runs on a background task inside this process after a seven-day delay.
            // It happens only if the process is still running by then, and any error during the
            // delete is ignored.
            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromDays(7));
                try { File.Delete(path); } catch { }
            });
        }

        // قائمة الطابعات المنصبة
        public static List<string> GetInstalledPrinters()
        {
            // Printer names come from System.Drawing's installed printer list. If that list cannot
            // be read, an empty list is returned instead of an exception.
            var printers = new List<string>();
            try
            {
                foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                    printers.Add(printer);
            }
            catch { }
            return printers;
        }

    private static BaseColor PrimaryBlueLight() => new BaseColor(197, 220, 245);

        private static bool IsPositivePregnancy(string testName, string value)
        {
            // Blank input never counts as positive.
            if (string.IsNullOrWhiteSpace(testName) || string.IsNullOrWhiteSpace(value))
                return false;
            var n = testName.Trim();
            // The test counts as a pregnancy test when its name contains "Pregnancy" in any case
            // or the Arabic word used here.
            bool isPreg = n.IndexOf("Pregnancy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                          n.IndexOf("حمل", StringComparison.Ordinal) >= 0;
            if (!isPreg) return false;
            var v = value.Trim();
            // Negative wording is checked before positive wording, so a value containing either
            // negative word always returns false.
            if (v.IndexOf("Negative", StringComparison.OrdinalIgnoreCase) >= 0 ||
                v.IndexOf("سالب", StringComparison.Ordinal) >= 0)
                return false;
            // A value is positive when it contains "Positive" in any case or the Arabic positive
            // word, or when it is exactly "+" or "Pos". For example, "Positive (+)" gives true and
            // "Weak" gives false.
            return v.IndexOf("Positive", StringComparison.OrdinalIgnoreCase) >= 0
                || v.IndexOf("موجب", StringComparison.Ordinal) >= 0
                || v.Equals("+", StringComparison.Ordinal)
                || v.Equals("Pos", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// This method builds the blood report. It collects previous results if enabled, lays out
        /// the page, prints a table grouped by category with flags and reference ranges, and then
        /// opens or prints the file.
        /// </summary>
        public string PrintBloodReport(int visitId, string patientName,
            DateTime visitDate, int age, string gender, List<Result> results,
            bool showPrevious = true, string ageUnit = "سنة")
        {
            // جلب القراءات السابقة (القراءة الأخيرة فقط)
            var previousResults = new Dictionary<int, (string value, DateTime date)>();
            // قراءة إعداد الـ Cumulative
            bool showCumulative = false;
            // Cumulative display is on unless the setting says otherwise. A database error turns
            // it off.
            try { showCumulative = new DatabaseService().GetSetting("show_cumulative", "yes") == "yes"; } catch { }
            if (showPrevious && showCumulative)
                try {
                    var db = new DatabaseService();
                    foreach (var r in results.Where(r => r.TestConfig != null))
                    {
                        // Previous results are looked up by patient name and test, excluding this
                        // visit. They are keyed by TestId, so a repeated TestId keeps the last
                        // value looked up.
                        var prev = db.GetPreviousResult(patientName, r.TestId, visitId);
                        if (prev.HasValue) previousResults[r.TestId] = prev.Value;
                    }
                } catch { }
            // The Previous column appears only when at least one earlier value was found. It is
            // hidden when the feature is on but nothing was found.
            bool hasPrevious = previousResults.Count > 0;
            // The age converted to years is used only to match reference ranges. The patient
            // header still shows the age in its original unit.
            int age_years = VelroNo.Shared.Models.Patient.AgeToYears(age, ageUnit);
            var path = TempPdfPath("Blood", patientName);
            var ps   = LoadPrintSettings();
            var (primary, light, footer) = TemplateColors(ps.Template);
            var titleFont = new Font(_base, 13, Font.BOLD, primary);

            // Margins are in points. The sides are 36 pt. The top is 20 plus HeaderMm times MmPt,
            // so 30 mm gives about 105 pt. The bottom is 20 plus FooterMm times MmPt, so 20 mm
            // gives about 76.7 pt.
            using var doc = new Document(PageSize.A4, 36, 36, 20 + ps.HeaderMm * MmPt, 20 + ps.FooterMm * MmPt);
            using var fs  = new FileStream(path, FileMode.Create);
            var writer = PdfWriter.GetInstance(doc, fs);
            // A template PDF takes precedence. When one exists, neither the programmatic header
            // nor the footer event is used, even if a lab name is set.
            bool hasTemplate = ps.TemplatePdfPath.Length > 0 && File.Exists(ps.TemplatePdfPath);
            // The page event is attached before Open so that it is in place from the first page.
            if (!hasTemplate && !ps.PrePrinted && ps.LabName.Length > 0)
                writer.PageEvent = new LabFooterEvent(_base, ps.Phone, ps.Address, primary, footer);
            doc.Open();

            // Template PDF background or programmatic header
            if (hasTemplate)
                ApplyPdfTemplate(writer, ps.TemplatePdfPath);
            else if (!ps.PrePrinted && ps.LabName.Length > 0)
                doc.Add(BuildLabHeader(ps, writer));

            // The title comes from the categories of the results, and is drawn in the template's
            // primary color.
            var reportTitle = BuildReportTitle(results);
            doc.Add(new Paragraph(reportTitle, titleFont) { Alignment=Element.ALIGN_CENTER, SpacingAfter=8 });

            doc.Add(BuildPatientHeader(visitId, patientName, visitDate, age, gender, light, ageUnit));

            // All stored ranges are loaded in one query and filtered for each test in the loop.
            var allRanges = new DatabaseService().GetAllRanges();

            // جدول: خمسة أعمدة لو فيه previous، أربعة بدونه
            int colCount = hasPrevious ? 5 : 4;
            // The column count depends on hasPrevious. Every data row must add exactly that many
            // cells, or the rows shift out of their columns.
            var bTable = new PdfPTable(colCount) { WidthPercentage=100 };
            if (hasPrevious)
                bTable.SetWidths(new float[] { 2.6f, 1.5f, 1.5f, 1.7f, 1.1f }); // Test | Result | Previous | Normal Range | Unit
            else
                bTable.SetWidths(new float[] { 3.0f, 1.6f, 1.8f, 1.2f });        // Test | Result | Normal Range | Unit

            // Each channel is moved 60% of the way toward white. For example, the blue primary
            // (26,106,191) becomes (163,195,229).
            var hColor = new BaseColor((int)(primary.R + (255-primary.R)*0.6), (int)(primary.G + (255-primary.G)*0.6), (int)(primary.B + (255-primary.B)*0.6));
            bTable.AddCell(LtrCell("Test",         _header, hColor, Element.ALIGN_CENTER));
            bTable.AddCell(LtrCell("Result",       _header, hColor, Element.ALIGN_CENTER));
            if (hasPrevious)
                bTable.AddCell(LtrCell("Previous", _header, hColor, Element.ALIGN_CENTER));
            bTable.AddCell(LtrCell("Normal Range", _header, hColor, Element.ALIGN_CENTER));
            bTable.AddCell(LtrCell("Unit",         _header, hColor, Element.ALIGN_CENTER));

            // Each group key combines the category and the subgroup. GroupBy keeps the order in
            // which keys first appear, so the sections follow the input order.
            var groups = results.Where(r => r.TestConfig != null)
                .GroupBy(r => r.TestConfig.Category + " / " + r.TestConfig.SubGroup);

            foreach (var group in groups)
            {
                // The group name forms one gray row that spans every column.
                var catCell = LtrCell(group.Key, _bold, LightGray);
                catCell.Colspan = colCount;
                bTable.AddCell(catCell);

                foreach (var r in group)
                {
                    // The Where above removed results without a TestConfig, so the null-forgiving
                    // operator here holds.
                    var t = r.TestConfig!;
                    bTable.AddCell(LtrCell(t.Name, _normal));

                    string resultStr;
                    Font resultFont;
                    // The result text is suffixed H in red for high, L in blue for low and ! in
                    // red for abnormal. Any other flag prints the value as it is.
                    switch (r.IsAbnormal)
                    {
                        case AbnormalFlags.High:     resultStr = r.ResultValue + "  H"; resultFont = _redBold;  break;
                        case AbnormalFlags.Low:      resultStr = r.ResultValue + "  L"; resultFont = _blueBold; break;
                        case AbnormalFlags.Abnormal: resultStr = r.ResultValue + "  !"; resultFont = _redBold;  break;
                        default: resultStr = r.ResultValue;         resultFont = _normal;   break;
                    }
                    // This runs after the flag switch. A positive pregnancy result is therefore
                    // shown in red with "!" whatever flag the result carries.
                    if (IsPositivePregnancy(t.Name, r.ResultValue)) { resultStr = r.ResultValue + "  !"; resultFont = _redBold; }
                    bTable.AddCell(LtrCell(resultStr, resultFont, null, Element.ALIGN_CENTER));

                    // عمود المقارنة
                    if (hasPrevious)
                    {
                        // The previous value is printed with its date on a second line in dd/MM/yy
                        // form. Tests with no earlier value get a dash so the column stays filled.
                        if (previousResults.TryGetValue(r.TestId, out var prev))
                            bTable.AddCell(LtrCell(prev.value + "\n(" + prev.date.ToString("dd/MM/yy") + ")", _small, null, Element.ALIGN_CENTER));
                        else
                            bTable.AddCell(LtrCell("-", _small, null, Element.ALIGN_CENTER));
                    }

                    // Normal range (rich condition-aware display)
                    var testRanges = allRanges.Where(x => x.TestId == t.Id).ToList();
                    // Both the patient's gender and the age in years decide which range is marked.
                    bTable.AddCell(BuildMultiRangeCell(t, testRanges, gender, age_years));

                    // عمود الوحدة
                    bTable.AddCell(LtrCell(t.Unit, _small, null, Element.ALIGN_CENTER));
                }
            }

            // The document is closed before the writer so all content is flushed to the stream.
            // OpenAndScheduleDelete runs only after that, so the file it opens or prints is
            // complete.
            doc.Add(bTable);
            doc.Close();
            writer.Close();
            OpenAndScheduleDelete(path);
            return path;
        }

        public string PrintUrineReport(int visitId, string patientName,
            DateTime visitDate, int age, string gender, UrineResult u, string ageUnit = "سنة")
        {
            // This method follows the same setup as the blood report, with a fixed title. Its
            // content is one four-column table of label and value pairs.
            var path = TempPdfPath("Urine", patientName);
            var ps   = LoadPrintSettings();
            var (primary, light, footer) = TemplateColors(ps.Template);
            var titleFont = new Font(_base, 13, Font.BOLD, primary);

            using var doc = new Document(PageSize.A4, 36, 36, 20 + ps.HeaderMm * MmPt, 20 + ps.FooterMm * MmPt);
            using var fs  = new FileStream(path, FileMode.Create);
            var writer = PdfWriter.GetInstance(doc, fs);
            bool hasTpl = ps.TemplatePdfPath.Length > 0 && File.Exists(ps.TemplatePdfPath);
            if (!hasTpl && !ps.PrePrinted && ps.LabName.Length > 0)
                writer.PageEvent = new LabFooterEvent(_base, ps.Phone, ps.Address, primary, footer);
            doc.Open();

            if (hasTpl) ApplyPdfTemplate(writer, ps.TemplatePdfPath);
            else if (!ps.PrePrinted && ps.LabName.Length > 0) doc.Add(BuildLabHeader(ps, writer));

            doc.Add(new Paragraph("GENERAL URINE EXAMINATION (G.U.E)", titleFont)
                { Alignment=Element.ALIGN_CENTER, SpacingAfter=8 });
            doc.Add(BuildPatientHeader(visitId, patientName, visitDate, age, gender, light, ageUnit));

            var t = new PdfPTable(4) { WidthPercentage=100 };
            t.SetWidths(new float[] { 1.6f, 1.4f, 1.6f, 1.4f });

            // Physical & Chemical
            AddSectionHeader(t, "PHYSICAL AND CHEMICAL EXAMINATION", light);
            // Each AddPairRow adds four cells, which is exactly one row. Values from the
            // UrineResult are printed as they are.
            AddPairRow(t, "Color",        u.Color,        "Appearance",   u.Appearance);
            AddPairRow(t, "Reaction PH",  u.PH,           "Sp. Gravity",  u.SpGravity);
            AddPairRow(t, "Protein",      u.Protein,      "Glucose",      u.Glucose);
            AddPairRow(t, "Ketones",      u.Ketones,      "Bilirubin",    u.Bilirubin);
            AddPairRow(t, "Urobilinogen", u.Urobilinogen, "Nitrite",      u.Nitrite);

            // Microscopic
            AddSectionHeader(t, "MICROSCOPIC EXAMINATION per HPF", light);
            AddPairRow(t, "Pus Cells",       u.PusCells,  "RBCs",          u.RBCs);
            AddPairRow(t, "Epithelial Cells",u.EpCells,   "Casts",         u.Casts);
            AddPairRow(t, "Crystals",        u.Crystals,  "Bacteria",      u.Bacteria);
            AddPairRow(t, "Yeast Cells",     u.Yeast,     "Mucus Threads", u.Mucus);

            doc.Add(t);
            doc.Close();
            writer.Close();
            OpenAndScheduleDelete(path);
            return path;
        }

        public string PrintStoolReport(int visitId, string patientName,
            DateTime visitDate, int age, string gender, StoolResult s, string ageUnit = "سنة")
        {
            // The setup matches the urine report. Unlike the urine report, the later section
            // headers here use fixed colors, and only the first uses the template's light color.
            var path = TempPdfPath("Stool", patientName);
            var ps   = LoadPrintSettings();
            var (primary, light, footer) = TemplateColors(ps.Template);
            var titleFont = new Font(_base, 13, Font.BOLD, primary);

            using var doc = new Document(PageSize.A4, 36, 36, 20 + ps.HeaderMm * MmPt, 20 + ps.FooterMm * MmPt);
            using var fs  = new FileStream(path, FileMode.Create);
            var writer = PdfWriter.GetInstance(doc, fs);
            bool hasTpl = ps.TemplatePdfPath.Length > 0 && File.Exists(ps.TemplatePdfPath);
            if (!hasTpl && !ps.PrePrinted && ps.LabName.Length > 0)
                writer.PageEvent = new LabFooterEvent(_base, ps.Phone, ps.Address, primary, footer);
            doc.Open();

            if (hasTpl) ApplyPdfTemplate(writer, ps.TemplatePdfPath);
            else if (!ps.PrePrinted && ps.LabName.Length > 0) doc.Add(BuildLabHeader(ps, writer));

            doc.Add(new Paragraph("STOOL ANALYSIS", titleFont) { Alignment=Element.ALIGN_CENTER, SpacingAfter=8 });
            doc.Add(BuildPatientHeader(visitId, patientName, visitDate, age, gender, light, ageUnit));

            var t = new PdfPTable(4) { WidthPercentage=100 };
            t.SetWidths(new float[] { 1.6f, 1.4f, 1.6f, 1.4f });

            AddSectionHeader(t, "MACROSCOPIC EXAMINATION", light);
            AddPairRow(t, "Color",        s.Color,       "Consistency",  s.Consistency);
            AddPairRow(t, "Mucus",        s.Mucus,       "Blood",        s.Blood);

            AddSectionHeader(t, "MICROSCOPIC EXAMINATION", T2Light);
            AddPairRow(t, "Pus Cells",    s.WBC,         "RBCs",         s.RBC);
            AddPairRow(t, "Fat Droplets", s.FatGlobules, "Undigested Food", s.UndigestedFood);

            AddSectionHeader(t, "PARASITOLOGY", LightPink);
            AddPairRow(t, "Ova",         s.OvaParasites,     "Larvae",              s.Larvae);
            AddPairRow(t, "Protozoa (cysts)", s.Cysts,    "Protozoa (vegetative)",  s.ProtozoaVegetative);

            AddSectionHeader(t, "BIOCHEMICAL TESTS", T1Light);
            AddPairRow(t, "pH",          s.PH,          "Occult Blood",          s.OccultBlood);
            // The value cell spans three columns, so this label and value pair still fills a whole
            // four-column row.
            var rsL = LtrCell("Reducing Substances", _bold);
            var rsV = LtrCell(s.ReducingSubstances, _normal, null, Element.ALIGN_CENTER);  rsV.Colspan = 3;
            t.AddCell(rsL); t.AddCell(rsV);

            // The remarks row is added only when the text is not blank. It spans the table and is
            // at least 30 pt tall.
            if (!string.IsNullOrWhiteSpace(s.Remarks))
            {
                var rmL = LtrCell("Remarks: " + s.Remarks, _normal); rmL.Colspan = 4; rmL.MinimumHeight = 30;
                t.AddCell(rmL);
            }

            doc.Add(t);
            doc.Close();
            writer.Close();
            OpenAndScheduleDelete(path);
            return path;
        }

        private void AddSectionHeader(PdfPTable t, string text, BaseColor bg)
        {
            // The header spans all four columns with extra vertical padding. It assumes the table
            // has four columns.
            var cell = LtrCell(text, _header, bg, Element.ALIGN_CENTER);
            cell.Colspan = 4; cell.PaddingTop = 7; cell.PaddingBottom = 7;
            t.AddCell(cell);
        }

        // صف فيه عمودين: label+value | label+value
        private void AddPairRow(PdfPTable t, string l1, string v1, string l2, string v2)
        {
            // The labels are bold and left-aligned, and the values are centered. Every call adds
            // four cells to the table.
            t.AddCell(LtrCell(l1, _bold));
            t.AddCell(LtrCell(v1, _normal, null, Element.ALIGN_CENTER));
            t.AddCell(LtrCell(l2, _bold));
            t.AddCell(LtrCell(v2, _normal, null, Element.ALIGN_CENTER));
        }

        /// <summary>
        /// This method builds a one-page label of the chosen size. It has an ID bar, the patient
        /// name, a date and age line, the test names if given, and a barcode of the visit code.
        /// </summary>
        public string PrintTubeLabel(int visitId, string patientName,
            DateTime date, int age, string gender, LabelSize size = LabelSize.Size50x25,
            List<string>? tests = null, string ageUnit = "سنة")
        {
            // أبعاد الليبل حسب الحجم المختار
            float widthMm, heightMm;
            // The label size chooses the page dimensions in millimeters. Any other value falls
            // back to 50 by 25 mm.
            switch (size)
            {
                case LabelSize.Size60x30: widthMm=60; heightMm=30; break;
                case LabelSize.Size80x40: widthMm=80; heightMm=40; break;
                default:                  widthMm=50; heightMm=25; break;
            }

            // The page is converted from millimeters to points. For example, 50 by 25 mm is about
            // 141.7 by 70.9 pt.
            var pageRect = new Rectangle(widthMm * MmPt, heightMm * MmPt);
            var path = TempPdfPath("Label", patientName);
            // For example, visit 42 gives the code LC000042. The ID bar shows this code and the
            // barcode encodes it.
            var visitCode = "LC" + visitId.ToString("D6");
            // Only the template number is used from the print settings, to color the top bar and
            // the border above the tests.
            var barColor = TemplateColors(LoadPrintSettings().Template).primary;

            // The 3 pt margins keep the content close to the edge of a small label.
            using var doc = new Document(pageRect, 3, 3, 3, 3);
            using var fs  = new FileStream(path, FileMode.Create);
            var writer = PdfWriter.GetInstance(doc, fs);
            doc.Open();

            // نسبة التصغير لو الليبل صغير
            float scale = widthMm / 50f; // 1.0 for 50mm, 1.2 for 60mm, 1.6 for 80mm

            // All font sizes scale with the label width. For example, the bar font at 80 mm is 6.5
            // × 1.6 = 10.4 pt.
            var barFont  = new Font(_base, 6.5f * scale, Font.BOLD, White);
            var nameFont = new Font(_base, 8f   * scale, Font.BOLD, BaseColor.BLACK);
            var lblFont  = new Font(_base, 5.5f * scale, Font.NORMAL, BaseColor.BLACK);
            var testFont = new Font(_base, 5f   * scale, Font.BOLD, T1Primary);

            // The table has two equal columns. Only the top bar uses both columns separately;
            // every other row spans the full width. In the age text, day and month ages get a "d"
            // or "m" suffix and years print as a bare number.
            var table = new PdfPTable(2) { WidthPercentage = 100 };
            table.SetWidths(new float[] { 1, 1 });

            // Row 1: ID + VelroNo
            table.AddCell(new PdfPCell(new Phrase("ID " + visitCode, barFont))
                { BackgroundColor=barColor, Border=0, HorizontalAlignment=Element.ALIGN_LEFT, Padding=2.5f });
            // The bar's two cells share the template color, so they read as one strip with the
            // code on the left and "VelroNo" on the right.
            table.AddCell(new PdfPCell(new Phrase("VelroNo", barFont))
                { BackgroundColor=barColor, Border=0, HorizontalAlignment=Element.ALIGN_RIGHT, Padding=2.5f });

            // Row 2: Name
            table.AddCell(new PdfPCell(new Phrase(patientName, nameFont))
            {
                Colspan=2, Border=0,
                RunDirection=PdfWriter.RUN_DIRECTION_RTL,
                HorizontalAlignment=Element.ALIGN_RIGHT,
                PaddingTop=3, PaddingBottom=1, PaddingRight=3
            });

            // Row 3: Date + Age + Gender (ltr عشان الأرقام تظهر صح)
            table.AddCell(new PdfPCell(new Phrase(date.ToString("yyyy-MM-dd") + "  |  Age: " + (ageUnit=="يوم" ? age + "d" : ageUnit=="شهر" ? age + "m" : age.ToString()) + "  |  " + gender, lblFont))
            {
                Colspan=2, Border=0,
                HorizontalAlignment=Element.ALIGN_CENTER,
                PaddingBottom=2
            });

            // Row 4: Tests (if provided)
            if (tests != null && tests.Count > 0)
            {
                // The test names are joined with " | " on one centered line.
                var testStr = string.Join("  |  ", tests);
                // A Border value of 1 is iText's TOP, so this row draws only a thin line above
                // itself in the bar color.
                table.AddCell(new PdfPCell(new Phrase(testStr, testFont))
                {
                    Colspan=2, Border=1,
                    BorderColorTop=barColor, BorderWidthTop=0.5f,
                    HorizontalAlignment=Element.ALIGN_CENTER,
                    PaddingTop=2, PaddingBottom=2
                });
            }

            // Row 5: Barcode — يملأ العرض
            var barcodeImg = GenerateBarcodeImage(visitCode,
                width: (int)(widthMm * 10f), height: (int)(heightMm * 3));
            // Passing true for fit scales the barcode image to the cell width. The pixel size
            // requested below therefore sets the image's resolution rather than its printed size.
            var barcodeCell = new PdfPCell(barcodeImg, true)
            {
                Colspan=2, Border=0, HorizontalAlignment=Element.ALIGN_CENTER, Padding=1
            };
            table.AddCell(barcodeCell);

            doc.Add(table);
            doc.Close();
            writer.Close();
            OpenAndScheduleDelete(path);
            return path;
        }

        // ── توليد صورة باركود CODE 128 ──────────────────────────
        private static iTextSharp.text.Image GenerateBarcodeImage(string value, int width, int height)
        {
            // ZXing's Windows writer draws a System.Drawing bitmap. PureBarcode leaves out the
            // text under the bars, and Margin is the quiet zone. For a 50 by 25 mm label the
            // request is 500 by 75 pixels. The bitmap is converted to PNG bytes and loaded by
            // iText.
            var writer = new ZXing.Windows.Compatibility.BarcodeWriter();
            writer.Format  = ZXing.BarcodeFormat.CODE_128;
            writer.Options = new EncodingOptions { Width=width, Height=height, Margin=2, PureBarcode=true };
            using var bmp = writer.Write(value);
            using var stream = new MemoryStream();
            bmp.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            return iTextSharp.text.Image.GetInstance(stream.ToArray());
        }

        /// <summary>
        /// The invoice has a lab header, an RTL patient row, a price table and a totals table. No
        /// template background or footer event is added here, and its side margins are 40 pt.
        /// </summary>
        public string PrintInvoice(int visitId, string patientName, DateTime date,
            List<InvoiceItem> items, double discount, double paid, string currency)
        {
            var path = TempPdfPath("Invoice", patientName);
            var ps   = LoadPrintSettings();
            var (primary, light, footer) = TemplateColors(ps.Template);
            var titleFont = new Font(_base, 13, Font.BOLD, primary);
            // The header color is the same 60%-toward-white tint that the blood table header uses.
            var headerColor = new BaseColor((int)(primary.R + (255 - primary.R) * 0.6), (int)(primary.G + (255 - primary.G) * 0.6), (int)(primary.B + (255 - primary.B) * 0.6));

            using var doc = new Document(PageSize.A4, 40, 40, 20 + ps.HeaderMm * MmPt, 20 + ps.FooterMm * MmPt);
            using var fs  = new FileStream(path, FileMode.Create);
            var writer = PdfWriter.GetInstance(doc, fs);
            doc.Open();

            // Only the programmatic header is checked here. A template PDF path is never applied
            // to invoices.
            if (!ps.PrePrinted && ps.LabName.Length > 0) doc.Add(BuildLabHeader(ps, writer));

            doc.Add(new Paragraph("INVOICE — فاتورة", titleFont) { Alignment=Element.ALIGN_CENTER, SpacingAfter=10 });

            var pt = new PdfPTable(3) { WidthPercentage=100 };
            pt.SetWidths(new float[] { 2, 1.5f, 1.2f });
            // With the table set right-to-left, the first cell added (the patient) appears at the
            // right edge.
            pt.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
            pt.AddCell(RtlCell("المريض: " + patientName, _bold, light, Element.ALIGN_RIGHT));
            pt.AddCell(RtlCell("التاريخ: " + date.ToString("yyyy-MM-dd"), _normal, light, Element.ALIGN_RIGHT));
            pt.AddCell(RtlCell("رقم: " + visitId.ToString(), _normal, light, Element.ALIGN_RIGHT));
            pt.SpacingAfter = 12;
            doc.Add(pt);

            var iTable = new PdfPTable(2) { WidthPercentage=100 };
            iTable.SetWidths(new float[] { 4, 1.4f });
            iTable.AddCell(LtrCell("Test / التحليل", _header, headerColor, Element.ALIGN_CENTER));
            iTable.AddCell(LtrCell("Price / السعر", _header, headerColor, Element.ALIGN_CENTER));
            // The subtotal is the plain sum of item prices. An empty item list gives 0 and a table
            // with only its header row.
            double sub = 0;
            foreach (var item in items)
            {
                iTable.AddCell(LtrCell(item.Name, _normal));
                iTable.AddCell(LtrCell(item.Price.ToString("0.##") + " " + currency, _normal, null, Element.ALIGN_CENTER));
                sub += item.Price;
            }
            doc.Add(iTable);

            // For example, prices of 100 and 50 give a subtotal of 150. A discount of 20 makes the
            // net 130, and paying 100 leaves 30 remaining.
            double net = sub - discount, remaining = net - paid;
            // المجاميع في جدول منفصل بمحاذاة يسار
            var summary = new PdfPTable(2) { WidthPercentage=55 };
            // The totals table takes 55% of the page width and sits at the left.
            summary.HorizontalAlignment = Element.ALIGN_LEFT;
            summary.SetWidths(new float[] { 1.5f, 1.0f });
            summary.SpacingBefore = 10;
            // This local function adds one label and amount row to the summary table, formatting
            // every amount as "0.##" followed by the currency.
            void AddRow(string lbl, double val, Font f, BaseColor? bg = null)
            {
                summary.AddCell(LtrCell(lbl, f, bg, Element.ALIGN_LEFT));
                summary.AddCell(LtrCell(val.ToString("0.##")+" "+currency, f, bg, Element.ALIGN_CENTER));
            }
            AddRow("Subtotal", sub,       _normal);
            AddRow("Discount", discount,  _normal);
            AddRow("Total",    net,       _bold, LightGray);
            AddRow("Paid",     paid,      _normal);
            // A positive remaining balance is shaded light red. Zero or a negative balance,
            // meaning overpaid, uses the green template's light color.
            AddRow("Remaining",remaining, _redBold, remaining > 0 ? new BaseColor(255,224,224) : T2Light);
            doc.Add(summary);

            // The same close order as the reports: the document is closed, then the writer, and
            // only then is the file opened or printed.
            doc.Close();
            writer.Close();
            OpenAndScheduleDelete(path);
            return path;
        }
    }
}
