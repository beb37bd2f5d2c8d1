/*
 * Keeps an outgoing TCP connection to an analyzer and turns what it sends into Hl7Message events.
 * Start launches ConnectLoop on a background task. ConnectLoop connects, hands the socket to
 * ReadLoop and, after any drop, waits and reconnects until Stop cancels the token. ReadLoop races
 * each socket read against an idle timer. It cuts the text either at an end-block character or,
 * after a quiet period, as one whole unframed block. FlushAndAck parses each cut through
 * Hl7Parser, raises MessageReceived and writes an acknowledgement back. Status and message events
 * go through the optional invoker.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelroNo.Shared.Lis;

/// <summary>
/// TCP client that CONNECTS TO the analyzer instead of waiting for it to connect in.
/// Some medical analyzers only speak this model: VelroNo initiates the socket, the
/// device answers with HL7 frames terminated by &lt;FS&gt; (0x1C).
///
/// Implements the same surface as LisServer (events, Start/Stop, IsRunning,
/// RemoteIp, RemotePort, DeviceName) so the form can treat both transports
/// interchangeably.
/// </summary>
public class LisClient : ILisConnection, System.IDisposable
{
    public string RemoteIp  { get; private set; } = string.Empty;
    public int    RemotePort { get; private set; }
    public string DeviceName { get; set; } = "Device";

    /// <summary>
    /// A new source is created on every Start, and the loop it starts captures its token. That is
    /// how ConnectLoop tells its own run apart from a later restart.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// When set, every event is passed through this delegate so the caller can run handlers on its
    /// own thread, such as a form's. When it is null, handlers run on the background task.
    /// </summary>
    private System.Action<System.Action>? _invoker;

    private const int IdleFlushMs    = 1500;  // match LisServer — haematology frames span multiple packets
    private const int RetryDelayMs   = 5000;  // wait before reconnecting after a drop

    public event System.Action<Hl7Message>? MessageReceived;
    public event System.Action<string>?    StatusChanged;
    public bool IsRunning { get; private set; }

    public void Start(string remoteIp, int remotePort, System.Action<System.Action>? invoker)
    {
        // A second Start while running does nothing. The blank-address status is raised before
        // _invoker is replaced, so it goes through whatever invoker an earlier Start left.
        if (IsRunning) return;
        if (string.IsNullOrWhiteSpace(remoteIp))
        {
            RaiseStatus("عنوان الجهاز غير محدد");
            return;
        }
        RemoteIp   = remoteIp.Trim();
        RemotePort = remotePort;
        _invoker   = invoker;
        _cts       = new CancellationTokenSource();
        IsRunning  = true;
        _ = Task.Run(() => ConnectLoop(_cts.Token));
    }

    public void Stop()
    {
        if (!IsRunning) return;
        // Stop only signals. The loop leaves at its next cancellable await, but IsRunning turns
        // false at once.
        _cts?.Cancel();
        IsRunning = false;
        RaiseStatus("متوقف");
    }

    private async Task ConnectLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Each attempt uses a fresh TcpClient, which is disposed when the iteration ends,
                // whether the connection failed or dropped.
                using var client = new TcpClient();
                RaiseStatus($"يتصل بـ {RemoteIp}:{RemotePort} ...");
                await client.ConnectAsync(RemoteIp, RemotePort, token);
                RaiseStatus($"متصل بـ {RemoteIp}:{RemotePort}");
                // ReadLoop returns when the device closes the socket, the client reports
                // disconnected, or the token is cancelled. Failures are reported as a status, and
                // after any of these the loop retries.
                await ReadLoop(client, token);
            }
            catch (OperationCanceledException) { break; }
            catch (System.Exception ex)
            {
                RaiseStatus("انقطع الاتصال: " + ex.Message);
            }

            if (token.IsCancellationRequested) break;
            try { await Task.Delay(RetryDelayMs, token); }
            catch (OperationCanceledException) { break; }
        }
        // After Stop and a new Start, IsRunning belongs to the new loop.
        if (_cts?.Token == token) IsRunning = false;
    }

    private async Task ReadLoop(TcpClient client, CancellationToken token)
    {
        var stream = client.GetStream();
        var buffer = new byte[65536];
        var chars  = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        // One decoder for the connection keeps a character split across two reads whole.
        var decoder = Encoding.UTF8.GetDecoder();
        var sb     = new StringBuilder();
        var lastData = System.DateTime.Now;
        // A pending read is kept across passes when the idle timer wins. Starting a new ReadAsync
        // each pass would leave several reads outstanding on one stream and scatter bytes between
        // them.
        Task<int>? readTask = null;

        while (!token.IsCancellationRequested && client.Connected)
        {
            // Whichever completes first: a readable stream, or the idle timer.
            readTask    ??= stream.ReadAsync(buffer, 0, buffer.Length, token);
            // A fresh timer each pass means the idle branch runs at most every IdleFlushMs while
            // no data arrives.
            var idleTask  = Task.Delay(IdleFlushMs, token);
            var finished  = await Task.WhenAny(readTask, idleTask);

            if (finished == readTask)
            {
                // Stream gave us data (or 0 = device closed the socket).
                int n = await readTask;
                readTask = null;
                if (n == 0) break;                     // connection closed by device
                // The char array is sized for the most characters the byte buffer can decode to,
                // so GetChars never overruns it.
                sb.Append(chars, 0, decoder.GetChars(buffer, 0, n, chars, 0));
                // The inner loop flushes repeatedly, so one read holding two complete messages
                // produces two events and two acks.
                lastData = System.DateTime.Now;

                // Fast path: classic HL7 with <FS> marks the end immediately.
                while (Hl7Framing.LooksComplete(sb.ToString()))
                    await FlushAndAck(sb, stream, token);
            }
            else if (sb.Length > 0)
            {
                // readTask still pending — check whether a heartbeat passed since last packet.
                var idle = (System.DateTime.Now - lastData).TotalMilliseconds;
                // Text without an end block is flushed whole, but only after a full IdleFlushMs of
                // silence and only if the framing check sees an unframed message. Otherwise it
                // waits for more bytes.
                if (idle >= IdleFlushMs && Hl7Framing.HasUnframedMessage(sb.ToString()))
                    await FlushAndAck(sb, stream, token);
                // otherwise loop back and keep waiting on the pending readTask
            }
        }
    }

    private async Task FlushAndAck(StringBuilder sb, NetworkStream stream, CancellationToken token)
    {
        // A message ends at its <FS>; what follows it stays for the next message.
        var text  = sb.ToString();
        int end   = text.IndexOf(Hl7Framing.EndBlock);
        // With the buffer holding "A", an end block and then "B", the chunk is "A" plus the end
        // block, and "B" stays in the buffer. With no end block, the whole buffer is taken.
        var chunk = end < 0 ? text : text[..(end + 1)];
        sb.Remove(0, chunk.Length);
        ProcessMessage(chunk);
        try
        {
            // The acknowledgement is sent for every flushed chunk, whether or not it parsed. A
            // failed write is swallowed, and the read loop then ends on its own.
            var ack = Hl7Framing.AckBytes();
            await stream.WriteAsync(ack, 0, ack.Length, token);
        }
        catch { /* device already gone — nothing to ack */ }
    }

    private void ProcessMessage(string raw)
    {
        var cleaned = Hl7Framing.StripFraming(raw);
        LisTrace.Record(DeviceName, "بيانات واردة", cleaned);
        var msg = Hl7Parser.Parse(cleaned);
        // Text that does not parse is only recorded in the trace. No event is raised and the
        // buffer has already been consumed.
        if (msg == null || !msg.IsValid)
        {
            LisTrace.Record(DeviceName, "فشل التحليل", "الرسالة وصلت لكن لم تُفهم كـ HL7 صالح");
            return;
        }
        LisTrace.Record(DeviceName, "تم التحليل",
            $"عيّنة: {msg.SampleId} · مريض: {msg.PatientName} · {msg.Results.Count} نتيجة");
        // The message object is created per chunk, so handlers run through the invoker still see
        // their own message.
        if (_invoker != null)
            _invoker(() => MessageReceived?.Invoke(msg));
        else
            MessageReceived?.Invoke(msg);
    }

    private void RaiseStatus(string msg)
    {
        LisTrace.Record(DeviceName, "حالة", msg);
        if (_invoker != null)
            _invoker(() => StatusChanged?.Invoke(msg));
        else
            StatusChanged?.Invoke(msg);
    }

    public void Dispose()
    {
        Stop();
        // Stop runs first, so the loop is cancelled before its token source is disposed.
        _cts?.Dispose();
    }
}
