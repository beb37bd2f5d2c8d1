using System.Diagnostics;
using System.Text;

namespace VelroNo.Shared.Services;

public static class WhatsAppService
{
    public static string NormalizeIraqiNumber(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var digits = new StringBuilder();
        foreach (var c in raw) if (char.IsDigit(c)) digits.Append(c);
        var n = digits.ToString();
        if (n.Length == 0) return string.Empty;
        // Converts the international "00964" prefix to "964" so the check below catches it;
        // "0096477..." becomes "96477...".
        if (n.StartsWith("00964")) n = n[2..];
        if (n.StartsWith("964")) return n;
        // A local trunk "0" is replaced by the country code: "07701234567" becomes
        // "9647701234567".
        if (n.StartsWith("0")) return "964" + n[1..];
        // A number typed without a trunk zero, such as "7701234567", gets "964" prepended.
        if (n.StartsWith("7")) return "964" + n;
        // Anything else is returned as bare digits, unchanged.
        return n;
    }

    public static bool OpenChat(string phone, string message)
    {
        var n = NormalizeIraqiNumber(phone);
        // Empty or short numbers are rejected here, so no link is opened for them.
        if (n.Length < 10) return false;
        try
        {
            // The message is percent-encoded so Arabic text, spaces and line breaks survive inside
            // the query string.
            var text = Uri.EscapeDataString(message);
            Process.Start(new ProcessStartInfo($"https://wa.me/{n}?text={text}") { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    public static bool OpenTelegram(string phone, string message)
    {
        var n = NormalizeIraqiNumber(phone);
        if (n.Length < 10) return false;
        try
        {
            // The message is copied to the clipboard before the chat opens, because this link
            // carries no text; clipboard failures are swallowed and the chat still opens.
            CopyToClipboard(message);
            Process.Start(new ProcessStartInfo($"https://t.me/+{n}") { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    private static void CopyToClipboard(string text)
    {
        try
        {
            // The text is piped to clip.exe as UTF-16 so Arabic characters reach the clipboard
            // intact.
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c clip",
                RedirectStandardInput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardInputEncoding = Encoding.Unicode
            });
            if (p == null) return;
            p.StandardInput.Write(text);
            p.StandardInput.Close();
            // Waits at most two seconds so a stuck clip process cannot hang the caller.
            p.WaitForExit(2000);
        }
        catch { }
    }

    public static string BuildResultMessage(string patientName, string labName)
    {
        // Falls back to a generic lab name when none is configured.
        var lab = string.IsNullOrWhiteSpace(labName) ? "مختبرنا" : labName;
        var sb = new StringBuilder();
        sb.AppendLine($"السلام عليكم {patientName}");
        sb.AppendLine($"نتيجة تحليلك من {lab} جاهزة.");
        sb.AppendLine("التقرير مرفق مع هذه الرسالة.");
        sb.AppendLine("شكرا لثقتكم بنا.");
        return sb.ToString();
    }
}
