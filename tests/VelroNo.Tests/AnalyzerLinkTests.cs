using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using VelroNo.Shared.Lis;
using Xunit;

namespace VelroNo.Tests;

/// <summary>Analyzer messages arriving over each kind of link and queued as LisManager queues them.</summary>
public class AnalyzerLinkTests
{
    private const string Hl7 =
        "MSH|^~\\&|Analyzer|CBC-1|VelroNo||20261213101500||ORU^R01|1|P|2.3.1\r" +
        "PID|1||P77^^^CityLab||كريم^علي||19900101|M\r" +
        "OBR|1|S-{0}||||20261213101500\r" +
        "OBX|1|NM|WBC^WBC||12.5|10^9/L|4.0-10.0|H|||F\r" +
        "OBX|2|NM|HGB^HGB||14.1|g/dL|13.5-17.5|N|||F\r" +
        "OBX|3|ST|RBCM^RBC Morphology||Anisocytosis|||A|||F\r";

    public AnalyzerLinkTests() => TestEnv.Init();

    private static readonly Action<Action> Invoke = a => a();

    private static Task<Hl7Message> Received(ILisConnection link, string device)
    {
        var done = new TaskCompletionSource<Hl7Message>(TaskCreationOptions.RunContinuationsAsynchronously);
        link.MessageReceived += msg => { PendingQueue.Add(msg, device); done.TrySetResult(msg); };
        return done.Task;
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public async Task TcpListenReceivesFramedMessageAndAcks()
    {
        int port = FreePort();
        using var server = new LisServer { DeviceName = "Listen-CBC" };
        var got = Received(server, "Listen-CBC");
        var second = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        server.MessageReceived += m => { if (m.SampleId == "S-L2") second.TrySetResult(); };
        // Without an invoker the message is raised on the link's own thread.
        server.Start(port, null);

        using var device = new TcpClient { NoDelay = true };
        await device.ConnectAsync(IPAddress.Loopback, port);
        var stream = device.GetStream();
        // Two messages in one write; the first arrives in two reads that split a letter of the name.
        var bytes = Encoding.UTF8.GetBytes("\x0B" + string.Format(Hl7, "L1") + "\x1C\r\x0B" + string.Format(Hl7, "L2") + "\x1C\r");
        int split = Array.FindIndex(bytes, b => b >= 0x80) + 1;
        await stream.WriteAsync(bytes.AsMemory(0, split));
        await Task.Delay(300);
        await stream.WriteAsync(bytes.AsMemory(split));

        var msg = await got.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("S-L1", msg.SampleId);
        Assert.Equal("P77", msg.PatientId);
        Assert.Equal(3, msg.Results.Count);
        var ack = new byte[512];
        int n = await stream.ReadAsync(ack).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Contains("MSA|AA", Encoding.UTF8.GetString(ack, 0, n));

        await second.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var queued = PendingQueue.GetAll().First(p => p.SampleId == "S-L1");
        Assert.Equal("علي كريم", queued.PatientName);
        Assert.Contains(PendingQueue.GetAll(), p => p.SampleId == "S-L2" && p.Results.Count == 3);
        // Only H, HH, L and LL count, as on AutoResultWindow: the "A" flag does not.
        Assert.Equal(1, queued.AbnormalCount);
    }

    [Fact]
    public async Task TcpConnectFlushesUnframedMessageAfterIdlePause()
    {
        var device = new TcpListener(IPAddress.Loopback, 0);
        device.Start();
        int port = ((IPEndPoint)device.LocalEndpoint).Port;
        using var client = new LisClient { DeviceName = "Connect-CBC" };
        var got = Received(client, "Connect-CBC");
        client.Start("127.0.0.1", port, null);

        using var socket = await device.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        // No <VT>/<FS>: the message ends when the device stops sending.
        await socket.GetStream().WriteAsync(Encoding.UTF8.GetBytes(string.Format(Hl7, "C1")));

        var msg = await got.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("S-C1", msg.SampleId);
        Assert.Contains(PendingQueue.GetAll(), p => p.SampleId == "S-C1" && p.DeviceName == "Connect-CBC");

        // Two framed messages in one write are two results, each with its own three tests.
        var second = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        client.MessageReceived += m => { if (m.SampleId == "S-C3") second.TrySetResult(); };
        await socket.GetStream().WriteAsync(Encoding.UTF8.GetBytes(
            "\x0B" + string.Format(Hl7, "C2") + "\x1C\r\x0B" + string.Format(Hl7, "C3") + "\x1C\r"));
        await second.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(3, PendingQueue.GetAll().First(p => p.SampleId == "S-C2").Results.Count);
        Assert.Equal(3, PendingQueue.GetAll().First(p => p.SampleId == "S-C3").Results.Count);
        device.Stop();
    }

    /// <summary>An ASTM E1381 frame: STX, frame number, text, ETX or ETB, checksum, CR LF.</summary>
    private static string AstmFrame(int number, string text, bool last)
    {
        string body = (number % 8) + text + (last ? "\x03" : "\x17");
        return "\x02" + body + (body.Sum(c => c) % 256).ToString("X2") + "\r\n";
    }

    [Fact]
    public async Task SerialLinkTakesFramedAstmTransmissionToQueue()
    {
        string dir = Directory.CreateTempSubdirectory("velrono-pty").FullName;
        string lab = Path.Combine(dir, "lab"), analyzer = Path.Combine(dir, "analyzer");
        using var socat = Process.Start(new ProcessStartInfo("socat",
            $"pty,raw,echo=0,link={lab} pty,raw,echo=0,link={analyzer}") { RedirectStandardError = true })!;
        try
        {
            for (int i = 0; i < 50 && !(File.Exists(lab) && File.Exists(analyzer)); i++) await Task.Delay(100);
            // The port names are the /dev/pts devices behind socat's links.
            lab = new FileInfo(lab).LinkTarget!; analyzer = new FileInfo(analyzer).LinkTarget!;

            using var client = new LisSerialClient { DeviceName = "Serial-CBC" };
            var got = Received(client, "Serial-CBC");
            client.Start(lab, 9600, Invoke);
            Assert.True(client.IsRunning, string.Join(" / ", LisTrace.GetAll().TakeLast(3).Select(e => e.Line)));

            using var port = new SerialPort(analyzer, 9600) { ReadTimeout = 5000 };
            port.Open();
            port.Write([0x05], 0, 1);
            Assert.Equal(0x06, port.ReadByte());
            // The WBC record is split over an ETB frame and its ETX frame.
            string[] frames =
            [
                AstmFrame(1, "H|\\^&|||XN-350\r", true),
                AstmFrame(2, "P|1||P88||Hassan^Omar\r", true),
                AstmFrame(3, "O|1|S-R1\r", true),
                AstmFrame(4, "R|1|^^^WBC|3.", false),
                AstmFrame(5, "1|10^9/L|4-10|L\r", true),
                AstmFrame(6, "R|2|^^^HGB|11.2|g/dL|13.5-17.5|L\r", true),
                AstmFrame(7, "L|1|N\r", true),
            ];
            foreach (var frame in frames)
            {
                port.Write(frame);
                Assert.Equal(0x06, port.ReadByte());
            }
            port.Write([0x04], 0, 1);

            await got.WaitAsync(TimeSpan.FromSeconds(10));
            var queued = PendingQueue.GetAll().First(p => p.SampleId == "S-R1");
            Assert.Equal("Omar Hassan", queued.PatientName);
            Assert.Equal(["WBC=3.1", "HGB=11.2"], queued.Results.Select(r => r.TestCode + "=" + r.Value));
            client.Stop();
        }
        finally { socat.Kill(); }
    }

    [Fact]
    public void QueueIsKeptOnDiskAcrossReload()
    {
        var msg = Hl7Parser.Parse(string.Format(Hl7, "K1"))!;
        var kept = PendingQueue.Add(msg, "Reload-CBC");

        // A fresh start: the in-memory list is gone and Load reads the file back.
        var type = typeof(PendingQueue);
        ((System.Collections.IList)type.GetField("_items", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
        type.GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        PendingQueue.Load();

        var back = PendingQueue.GetAll().Single(p => p.Id == kept.Id);
        Assert.Equal("S-K1", back.SampleId);
        Assert.Equal(3, back.Results.Count);
        PendingQueue.Remove(kept.Id);
        Assert.DoesNotContain(PendingQueue.GetAll(), p => p.Id == kept.Id);

        // A file that cannot be read at start is not saved over by the next result.
        string file = Path.Combine(VelroNo.Shared.Database.VelroNoDbContext.AppDataDir, "pending_results.json");
        const string cutOff = "[{\"Id\":";
        File.WriteAllText(file, cutOff);
        type.GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        PendingQueue.Load();
        var late = PendingQueue.Add(msg, "Reload-CBC");
        Assert.Equal(cutOff, File.ReadAllText(file));
        File.Delete(file);
        PendingQueue.Remove(late.Id);
    }
}
