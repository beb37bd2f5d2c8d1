using System.IO.Ports;
using System.Text;
using System.Threading;

namespace VelroNo.Shared.Lis;

public partial class LisSerialClient
{
    private const byte Enq = 0x05, Ack = 0x06, Eot = 0x04, Lf = 0x0A;

    /// <summary>
    /// Reads the port until stopped: answers ENQ (and each ASTM frame's closing LF) with ACK, and
    /// gathers the text until the message ends — EOT, an HL7 &lt;FS&gt;, or an idle pause of
    /// IdleFlushMs on a buffer that already holds MSH and OBX.
    /// </summary>
    private void ReadLoop(CancellationToken token)
    {
        var sb = new StringBuilder();
        var buffer = new byte[4096];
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
                if (b != Enq && b != Eot && b != Hl7Framing.EndBlock && b != Lf) continue;
                sb.Append(Encoding.UTF8.GetString(buffer, start, i + 1 - start));
                start = i + 1;
                if (b == Enq || b == Lf)
                {
                    if (b == Enq) sb.Length--;
                    try { _port.Write(new[] { Ack }, 0, 1); } catch { }
                }
                else
                {
                    if (b == Eot) sb.Length--;
                    if (sb.ToString().Trim().Length > 0) FlushMessage(sb);
                    else sb.Clear();
                }
            }
            sb.Append(Encoding.UTF8.GetString(buffer, start, n - start));
        }
    }
}
