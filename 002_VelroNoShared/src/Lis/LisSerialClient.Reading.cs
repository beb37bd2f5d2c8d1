using System.IO.Ports;
using System.Text;
using System.Threading;

namespace VelroNo.Shared.Lis;

public partial class LisSerialClient
{
    private const byte Enq = 0x05, Ack = 0x06, Eot = 0x04, Lf = 0x0A, Stx = 0x02, Etx = 0x03, Etb = 0x17;

    /// <summary>
    /// Reads the port until stopped: answers ENQ and each ASTM frame with ACK, and gathers the text
    /// until the message ends — EOT, an HL7 &lt;FS&gt;, or an idle pause of IdleFlushMs on a buffer that
    /// already holds MSH and OBX. An ASTM frame (&lt;STX&gt; frame number, text, &lt;ETX&gt; or &lt;ETB&gt;,
    /// checksum, CR LF) gives only its text, so a record split over ETB frames is joined again.
    /// </summary>
    private void ReadLoop(CancellationToken token)
    {
        var sb = new StringBuilder();
        var buffer = new byte[4096];
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        // One decoder for the port keeps a character split across two reads whole.
        var decoder = Encoding.UTF8.GetDecoder();
        bool frameNumber = false, trailer = false;
        while (!token.IsCancellationRequested && _port?.IsOpen == true)
        {
            int n;
            try { n = _port.Read(buffer, 0, buffer.Length); }
            catch (System.TimeoutException)
            {
                if (Hl7Framing.HasUnframedMessage(sb.ToString())) FlushMessage(sb);
                continue;
            }
            catch (System.Exception ex)
            {
                if (!token.IsCancellationRequested) RaiseStatus("انقطع الاتصال: " + ex.Message);
                break;
            }

            int start = 0;
            for (int i = 0; i < n; i++)
            {
                byte b = buffer[i];
                if (frameNumber || trailer)
                {
                    start = i + 1;
                    if (frameNumber) frameNumber = false;
                    else if (b == Lf) { trailer = false; SendAck(); }
                    continue;
                }
                if (b != Stx && b != Etx && b != Etb && b != Enq && b != Eot && b != Hl7Framing.EndBlock) continue;
                sb.Append(chars, 0, decoder.GetChars(buffer, start, i - start, chars, 0));
                start = i + 1;
                if (b == Stx) frameNumber = true;
                else if (b == Etx || b == Etb) trailer = true;
                else if (b == Enq) SendAck();
                else if (sb.ToString().Trim().Length > 0) FlushMessage(sb);
                else sb.Clear();
            }
            sb.Append(chars, 0, decoder.GetChars(buffer, start, n - start, chars, 0));
        }
    }

    private void SendAck()
    {
        try { _port?.Write(new[] { Ack }, 0, 1); } catch { }
    }
}
