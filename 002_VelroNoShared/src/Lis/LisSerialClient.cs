/*
 * Reads HL7 or ASTM results from an analyzer over a serial port, using the same event and
 * Start/Stop shape as the TCP transports. Start stores the line settings, opens the port and runs
 * ReadLoop on a background task. FlushMessage turns the collected text into a parsed Hl7Message.
 * It sends the Ack byte only for text that parsed, then raises MessageReceived through the
 * optional invoker.
 */
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelroNo.Shared.Lis;

/// <summary>
/// عميل COM/Serial: يفتح منفذاً تسلسلياً (RS-232) ويقرأ منه بروتوكول HL7/ASTM.
/// مناسب لأجهزة التحاليل الدموية التي ترسل النتائج عبر كابل COM.
/// واجهته مطابقة لـ LisServer/LisClient.
/// </summary>
public partial class LisSerialClient : ILisConnection, System.IDisposable
{
    public string DeviceName { get; set; } = "Serial Device";
    public string ComPort { get; private set; } = "COM1";
    public int BaudRate { get; private set; } = 9600;
    public int DataBits { get; private set; } = 8;
    public Parity Parity { get; private set; } = Parity.None;
    public StopBits StopBits { get; private set; } = StopBits.One;

    private SerialPort? _port;
    private CancellationTokenSource? _cts;
    private System.Action<System.Action>? _invoker;

    private const int IdleFlushMs = 1500;

    public event System.Action<Hl7Message>? MessageReceived;
    public event System.Action<string>? StatusChanged;
    public bool IsRunning { get; private set; }

    public void Start(string comPort, int baudRate, System.Action<System.Action>? invoker,
        int dataBits = 8, Parity parity = Parity.None,
        StopBits stopBits = StopBits.One)
    {
        if (IsRunning) return;
        // Trim runs before the try, so a null port name throws to the caller instead of being
        // reported as a status.
        ComPort = comPort.Trim();
        BaudRate = baudRate;
        DataBits = dataBits;
        Parity = parity;
        StopBits = stopBits;
        _invoker = invoker;
        _cts = new CancellationTokenSource();

        try
        {
            // With ReadTimeout set, a SerialPort read that gets no data within IdleFlushMs throws
            // TimeoutException. The UTF8 Encoding applies to the port's string reads and writes.
            // DTR and RTS are asserted when the port opens.
            _port = new SerialPort(ComPort, BaudRate, Parity, DataBits, StopBits)
            {
                ReadTimeout = IdleFlushMs,
                WriteTimeout = 2000,
                Encoding = Encoding.UTF8,
                DtrEnable = true,
                RtsEnable = true,
            };
            // IsRunning turns true only after Open succeeds, so a failed open leaves the client
            // stopped and Stop does nothing.
            _port.Open();
            IsRunning = true;
            RaiseStatus($"متصل على {ComPort} @ {BaudRate} baud");
            _ = Task.Run(() => ReadLoop(_cts.Token));
        }
        catch (System.Exception ex)
        {
            IsRunning = false;
            RaiseStatus("خطأ في فتح " + ComPort + ": " + ex.Message);
        }
    }

    public void Stop()
    {
        if (!IsRunning) return;
        _cts?.Cancel();
        // Closing the port is part of how a blocked read is released on Stop. Errors from Close
        // are ignored so the status still changes.
        try { _port?.Close(); } catch { }
        IsRunning = false;
        RaiseStatus("متوقف");
    }

    private void FlushMessage(StringBuilder sb)
    {
        var raw = sb.ToString();
        // Unlike the TCP transports, the whole buffer is taken as one message with no cut at an
        // end block, and the buffer is emptied even if parsing then fails.
        sb.Clear();
        var cleaned = Hl7Framing.StripFraming(raw);
        LisTrace.Record(DeviceName, "بيانات واردة", cleaned);
        var msg = Hl7Parser.Parse(cleaned);
        if (msg == null || !msg.IsValid)
        {
            LisTrace.Record(DeviceName, "فشل التحليل", "الرسالة وصلت لكن لم تُفهم كـ HL7/ASTM صالح");
            return;
        }
        LisTrace.Record(DeviceName, "تم التحليل",
            $"عيّنة: {msg.SampleId} · مريض: {msg.PatientName} · {msg.Results.Count} نتيجة");
        // The acknowledgement is written only after a successful parse and only while the port is
        // still open. Write failures are ignored.
        try { if (_port?.IsOpen == true) _port.Write(new byte[] { Ack }, 0, 1); }
        catch { }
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
        // Stop closes the port and cancels the loop before the port and token source are disposed.
        _port?.Dispose();
        _cts?.Dispose();
    }
}
