using System;
using System.Text;

namespace VelroNo.Shared.Lis;

/// <summary>
/// Framing rules for HL7 messages coming off a device (TCP client connect)
/// or off a serial port. Some analyzers end a message without ever writing
/// an &lt;FS&gt;, so we also accept "packets stopped arriving" as a valid
/// end-of-message signal.
/// </summary>
public static class Hl7Framing
{
    /// <summary>
    /// These are the MLLP block characters: VT opens a frame and FS closes it.
    /// </summary>
    public const char StartBlock = (char)0x0B;
    public const char EndBlock   = (char)0x1C;

    /// <summary>True if the buffer contains a complete classic HL7 message (&lt;FS&gt;).</summary>
    public static bool LooksComplete(string buffer)
    {
        if (buffer.Length == 0) return false;
        // FS anywhere in the buffer counts, so bytes that arrived after it are flushed in the same
        // chunk.
        return buffer.Contains(EndBlock);
    }

    /// <summary>True when the buffer holds usable MSH + OBX but no rigid framing.</summary>
    public static bool HasUnframedMessage(string buffer)
    {
        if (buffer.Trim().Length == 0) return false;
        // This is a plain substring test: any text containing both "MSH" and "OBX" anywhere
        // qualifies.
        return buffer.Contains("MSH") && buffer.Contains("OBX");
    }

    /// <summary>Strips the &lt;VT&gt; start block and &lt;FS&gt; terminator the way
    /// Hl7Parser expects a naked message body.</summary>
    public static string StripFraming(string raw)
    {
        return raw.Replace(StartBlock.ToString(), string.Empty)
                  .Replace(EndBlock.ToString(), string.Empty);
    }

    /// <summary>Builds the ACK an HL7 analyzer expects after each delivered message.</summary>
    public static string BuildAck()
    {
        var ts = DateTime.Now.ToString("yyyyMMddHHmmss");
        // The control id is always 1 and MSA acknowledges 1, whatever the received message
        // carried.
        return StartBlock + "MSH|^~\\&|VelroNo||Analyzer||" + ts + "||ACK^R01|1|P|2.3.1\r" +
               "MSA|AA|1\r" + EndBlock + "\r";
    }

    public static byte[] AckBytes() => Encoding.UTF8.GetBytes(BuildAck());
}
