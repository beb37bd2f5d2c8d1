using iTextSharp.text;
using iTextSharp.text.pdf;

namespace VelroNo.Shared.Pdf
{
    /// <summary>
    /// Page event that draws the lab's contact bar at the foot of every page: the phone on the
    /// footer colour and the address on the template's primary colour, as the period report's
    /// header bar shows them.
    /// </summary>
    public class LabFooterEvent : PdfPageEventHelper
    {
        private readonly BaseFont _base;
        private readonly string _phone, _address;
        private readonly BaseColor _primary, _footer;

        public LabFooterEvent(BaseFont baseFont, string phone, string address, BaseColor primary, BaseColor footer)
        {
            _base = baseFont; _phone = phone; _address = address; _primary = primary; _footer = footer;
        }

        public override void OnEndPage(PdfWriter writer, Document document)
        {
            if (_phone.Length == 0 && _address.Length == 0) return;
            var bar = new PdfPTable(2) { TotalWidth = document.PageSize.Width - document.LeftMargin - document.RightMargin };
            bar.SetWidths(new float[] { 1f, 2.2f });
            // The phone cell is left-to-right so the digits keep their order.
            bar.AddCell(new PdfPCell(new Phrase("  " + _phone, new Font(_base, 9f, Font.BOLD, BaseColor.WHITE)))
            {
                BackgroundColor = _footer, Border = 0, HorizontalAlignment = Element.ALIGN_LEFT,
                VerticalAlignment = Element.ALIGN_MIDDLE, PaddingTop = 5, PaddingBottom = 5, PaddingLeft = 8
            });
            bar.AddCell(new PdfPCell(new Phrase("  " + _address, new Font(_base, 9f, Font.NORMAL, BaseColor.WHITE)))
            {
                BackgroundColor = _primary, Border = 0, RunDirection = PdfWriter.RUN_DIRECTION_RTL,
                HorizontalAlignment = Element.ALIGN_RIGHT, VerticalAlignment = Element.ALIGN_MIDDLE,
                PaddingTop = 5, PaddingBottom = 5, PaddingRight = 8
            });
            // Drawn just above the page's bottom edge, inside the reserved footer margin.
            bar.WriteSelectedRows(0, -1, document.LeftMargin, bar.TotalHeight + 12, writer.DirectContent);
        }
    }
}
