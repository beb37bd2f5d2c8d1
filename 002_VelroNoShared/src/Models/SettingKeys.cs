/*
 * Key strings for stored settings. They cover lab name, address, phone and specialty, the logo
 * path, the report template and its PDF path, header mode with header and footer sizes, print
 * output and printer name, the cumulative display switch and currency. Every key is written in
 * lowercase with underscores.
 */
namespace VelroNo.Shared.Models;

public static class SettingKeys
{
    public const string LabName          = "lab_name";
    public const string LabAddress       = "lab_address";
    public const string LabPhone         = "lab_phone";
    public const string LabSpecialty     = "lab_specialty";
    public const string LogoPath         = "logo_path";
    public const string ReportTemplate   = "report_template";
    public const string TemplatePdfPath  = "template_pdf_path";
    public const string HeaderMode       = "header_mode";
    public const string HeaderMm         = "header_mm";
    public const string FooterMm         = "footer_mm";
    public const string PrintOutput      = "print_output";
    public const string PrinterName      = "printer_name";
    public const string ShowCumulative   = "show_cumulative";
    public const string Currency         = "currency";
}
