/*
 * Listens for incoming TCP connections from analyzers and turns what they send into Hl7Message
 * events. Start opens the listener and runs AcceptLoop, which gives each accepted socket its own
 * HandleClient task. Each handler has its own buffer, decoder and idle clock. It cuts text at an
 * end-block character, or whole after a quiet period, then parses it, raises MessageReceived and
 * writes an acknowledgement. One token, cancelled by Stop, ends the accept loop and every open
 * connection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelroNo.Shared.Lis;

/// <summary>
/// TCP server that listens for HL7 messages from a hematology analyzer.
/// Buffers chunks until &lt;FS&gt; (0x1C) end-block arrives.
/// Fires MessageReceived on every complete message.
/// </summary>
public class LisServer : ILisConnection, System.IDisposable
{
    public int Port { get; private set; } = 5100;
    public string DeviceName { get; set; } = "Device";

    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private System.Action<System.Action>? _invoker;

    private const int IdleFlushMs = 1500;

    public event System.Action<Hl7Message>? MessageReceived;
    public event System.Action<string>?    StatusChanged;
    public bool IsRunning { get; private set; }

    public void Start(int port, System.Action<System.Action>? invoker)
    {
        if (IsRunning) return;
        Port = port;
        _invoker = invoker;
        _cts = new CancellationTokenSource();

        try
        {
            // IPAddress.Any binds the port on every local interface. A port already in use makes
            // Start fail into the catch below.
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            IsRunning = true;
            RaiseStatus("يستمع على المنفذ " + port);
            // The listener is assigned before this task starts, which is why AcceptLoop can use it
            // without a null check.
            _ = Task.Run(() => AcceptLoop(_cts.Token));
        }
        catch (System.Exception ex)
        {
            IsRunning = false;
            RaiseStatus("خطأ في بدء الخادم: " + ex.Message);
        }
    }

    public void Stop()
    {
        if (!IsRunning) return;
        _cts?.Cancel();
        // Stopping the listener also breaks a pending accept. The cancelled token ends every
        // connection handler at its next await.
        _listener?.Stop();
        IsRunning = false;
        RaiseStatus("متوقف");
    }

    private async Task AcceptLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Connections are handled concurrently. The accept loop goes straight back to
                // waiting while each handler runs on its own task.
                var client = await _listener!.AcceptTcpClientAsync(token);
                _ = Task.Run(() => HandleClient(client, token), token);
            }
            catch (OperationCanceledException) { break; }
            catch (System.Exception ex)
            {
                // Other accept errors are reported and followed by a two-second pause, so a
                // repeating failure does not spin the loop.
                RaiseStatus("خطأ في الاستقبال: " + ex.Message);
                await Task.Delay(2000, token).ConfigureAwait(false);
            }
        }
    }

    private async Task HandleClient(TcpClient client, CancellationToken token)
    {
        // The using block disposes the socket however the handler ends: device close, cancellation
        // or error.
        using (client)
        {
            var stream   = client.GetStream();
            var buffer   = new byte[65536];
            var chars    = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            // One decoder for the connection keeps a character split across two reads whole.
            var decoder  = Encoding.UTF8.GetDecoder();
            var sb       = new StringBuilder();
            var lastData = System.DateTime.Now;
            // A pending read is carried over when the idle timer wins, so only one read is ever
            // outstanding on the stream.
            Task<int>? readTask = null;

            try
            {
                while (!token.IsCancellationRequested)
                {
                    readTask ??= stream.ReadAsync(buffer, 0, buffer.Length, token);
                    var idleTask = Task.Delay(IdleFlushMs, token);
                    var finished = await Task.WhenAny(readTask, idleTask);

                    if (finished == readTask)
                    {
                        int n = await readTask;
                        readTask = null;
                        if (n == 0) break;                  // client disconnected
                        sb.Append(chars, 0, decoder.GetChars(buffer, 0, n, chars, 0));
                        lastData = System.DateTime.Now;

                        // Classic HL7 with <FS> marks the end immediately.
                        while (Hl7Framing.LooksComplete(sb.ToString()))
                            await FlushAndAck(sb, stream, token);
                    }
                    else if (sb.Length > 0)
                    {
                        var idle = (System.DateTime.Now - lastData).TotalMilliseconds;
                        // Leftover text without an end block is flushed whole only after a full
                        // IdleFlushMs with no new bytes, and only if the framing check sees an
                        // unframed message in it.
                        if (idle >= IdleFlushMs && Hl7Framing.HasUnframedMessage(sb.ToString()))
                            await FlushAndAck(sb, stream, token);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch { /* client disconnected abruptly */ }
        }
    }

    private async Task FlushAndAck(StringBuilder sb, NetworkStream stream, CancellationToken token)
    {
        // A message ends at its <FS>; what follows it stays for the next message.
        var text  = sb.ToString();
        int end   = text.IndexOf(Hl7Framing.EndBlock);
        // Only the first message up to and including its end block is taken, and anything after it
        // stays for the next flush.
        var chunk = end < 0 ? text : text[..(end + 1)];
        sb.Remove(0, chunk.Length);
        ProcessMessage(chunk);
        try
        {
            var ack = Hl7Framing.AckBytes();
            // Every flushed chunk is acknowledged, even one that failed to parse. A write to a
            // closed socket is ignored.
            await stream.WriteAsync(ack, 0, ack.Length, token);
        }
        catch { /* client gone — nothing to ack */ }
    }

    private void ProcessMessage(string raw)
    {
        var cleaned = Hl7Framing.StripFraming(raw);
        LisTrace.Record(DeviceName, "بيانات واردة", cleaned);
        var msg = Hl7Parser.Parse(cleaned);
        if (msg == null || !msg.IsValid)
        {
            LisTrace.Record(DeviceName, "فشل التحليل", "الرسالة وصلت لكن لم تُفهم كـ HL7 صالح");
            return;
        }
        LisTrace.Record(DeviceName, "تم التحليل",
            $"عيّنة: {msg.SampleId} · مريض: {msg.PatientName} · {msg.Results.Count} نتيجة");
        // Several connections can reach this at once. Without an invoker, handlers may run
        // concurrently on different background threads.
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
        _cts?.Dispose();
    }
}
