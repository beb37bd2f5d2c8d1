/*
 * Scans one /24 address range for lab analyzers and lets the user save what it finds as device
 * drivers. A scan click clears earlier results and pings .1 to .254 with at most 20 addresses in
 * flight. Each host that replies is tried against the fingerprint table in order, and the first
 * fingerprint whose port accepts a connection becomes a result card. The cards' buttons and the
 * add-all button pass devices to AddDevice, which writes a DeviceDriver and sets DevicesAdded. Log
 * and progress updates go through the dispatcher, and closing the window cancels the current
 * scan's token.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelroNo.Shared.Lis;

namespace VelroNo.Windows;

public partial class AutoDiscoveryWindow : Window
{
    /// <summary>
    /// Replaced by a new source on each scan and cancelled by the close button; it is null until
    /// the first scan, hence the null-conditional cancel.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set only when AddDevice writes a new driver, so it stays false if every chosen device was
    /// already saved; the opener can read it after the window closes.
    /// </summary>
    public bool DevicesAdded { get; private set; } = false;

    // ═══════════════════════════════════════
    // قاعدة بيانات الأجهزة المعروفة
    // ═══════════════════════════════════════
    private static readonly List<DeviceFingerprint> Fingerprints = new()
    {
        new("Mindray",    "CBC",         "HL7",  3000, "\x0BMSH|", "MSH"),
        new("Mindray",    "Chemistry",   "HL7",  3001, "\x0BMSH|", "MSH"),
        new("Mindray",    "Immunoassay", "HL7",  3002, "\x0BMSH|", "MSH"),
        new("Sysmex",     "CBC",         "ASTM", 3100, "\x05",     "\x06"),
        new("Cobas",      "Chemistry",   "HL7",  3200, "\x0BMSH|", "MSH"),
        new("Dirui",      "Chemistry",   "ASTM", 3300, "\x05",     "\x06"),
        new("Dirui",      "Urine",       "ASTM", 3301, "\x05",     "\x06"),
        new("ABX",        "CBC",         "ASTM", 3400, "\x05",     "\x06"),
    };

    public AutoDiscoveryWindow() => InitializeComponent();

    private async void BtnScan_Click(object sender, RoutedEventArgs e)
    {
        var networkBase = NetworkRange.Text.Trim();
        if (string.IsNullOrEmpty(networkBase))
        {
            MessageBox.Show("ادخل نطاق الشبكة", "VelroNo",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Results from a previous scan are dropped. The scan button is then disabled so two scans
        // cannot share _found and _cts at once.
        _found.Clear();
        ResultsList.Children.Clear();
        EmptyState.Visibility = System.Windows.Visibility.Collapsed;
        ResultsScroll.Visibility = System.Windows.Visibility.Collapsed;
        LogPanel.Visibility = System.Windows.Visibility.Visible;
        LogText.Text = string.Empty;
        ScanProgress.Visibility = System.Windows.Visibility.Visible;
        ScanProgress.Value = 0;
        BtnScan.IsEnabled = false;
        BtnAddAll.IsEnabled = false;
        CountText.Text = string.Empty;

        _cts = new CancellationTokenSource();
        Log($"بدأ البحث على الشبكة {networkBase}.1 — .254");
        StatusText.Text = "🔍 جاري البحث...";

        try
        {
            await ScanNetworkAsync(networkBase, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            Log("تم إيقاف البحث");
        }
        finally
        {
            BtnScan.IsEnabled = true;
            ScanProgress.Visibility = System.Windows.Visibility.Collapsed;

            // The finally block also runs after a cancel, so the summary counts whatever was found
            // before the stop.
            if (_found.Count == 0)
            {
                StatusText.Text = "لم يتم العثور على أجهزة طبية على هذه الشبكة";
                EmptyState.Visibility = System.Windows.Visibility.Visible;
                // Replaces the text of the first TextBlock inside EmptyState.
                EmptyState.Children.OfType<TextBlock>().First()
                    .Text = "لم يتم العثور على أجهزة";
                Log("انتهى البحث — لا توجد أجهزة");
            }
            else
            {
                StatusText.Text = $"✅ اكتمل البحث";
                CountText.Text  = $"وجدنا {_found.Count} جهاز";
                BtnAddAll.IsEnabled = true;
                Log($"انتهى البحث — وجدنا {_found.Count} جهاز");
            }
        }
    }

    /// <summary>
    /// All 254 per-address tasks are created at once. The semaphore lets only 20 run their ping and
    /// port checks at a time. The method completes when every address has either been checked or
    /// has thrown on cancellation.
    /// </summary>
    private async Task ScanNetworkAsync(string baseIp, CancellationToken ct)
    {
        // فحص من .1 → .254
        var ips = Enumerable.Range(1, 254)
            .Select(i => $"{baseIp}.{i}")
            .ToList();

        int scanned = 0;
        var semaphore = new SemaphoreSlim(20); // 20 connection متزامنة

        await Task.WhenAll(ips.Select(async ip =>
        {
            // The wait sits outside the try. A wait that is cancelled throws before taking a slot,
            // so it must not reach the Release in finally.
            await semaphore.WaitAsync(ct);
            try
            {
                ct.ThrowIfCancellationRequested();

                // Ping أولاً
                bool reachable = await PingAsync(ip);
                // An early return still runs the finally block, so unreachable hosts advance the
                // progress count too.
                if (!reachable) return;

                Log($"✓ {ip} يستجيب — جاري فحص الأجهزة...");

                // فحص كل fingerprint
                foreach (var fp in Fingerprints)
                {
                    ct.ThrowIfCancellationRequested();
                    // Order decides the label. Any open port yields at least a "probable" result,
                    // and the loop stops at the first result. For example, a host with port 3000
                    // open is reported as Mindray CBC even if a later entry would also answer. Per
                    // host this can take up to eight 800 ms connect attempts.
                    var result = await TryConnectAsync(ip, fp, ct);
                    if (result != null)
                    {
                        await Dispatcher.InvokeAsync(() => AddResult(result));
                        break; // وجدنا نوعه — كفاية
                    }
                }
            }
            finally
            {
                semaphore.Release();
                // Interlocked keeps the count exact when tasks finish concurrently. The local s
                // fixes this task's number for the dispatched lambda, so the bar moves through 1
                // to 254.
                int s = Interlocked.Increment(ref scanned);
                await Dispatcher.InvokeAsync(() =>
                {
                    ScanProgress.Value = s;
                    // The status text is refreshed only at every tenth address; the bar is updated
                    // on each one.
                    if (s % 10 == 0)
                        StatusText.Text = $"🔍 فحص IP {s}/254...";
                });
            }
        }));
    }

    /// <summary>
    /// Uses a 300 ms timeout, and any exception counts as unreachable. A host that does not answer
    /// ICMP is skipped even if its analyzer port is open.
    /// </summary>
    private static async Task<bool> PingAsync(string ip)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(ip, 300);
            return reply.Status == IPStatus.Success;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns one of three things. It gives null when the connect times out, fails or throws. It
    /// gives a verified device when the reply contains the expected keyword. Otherwise, when the
    /// port is open, it gives the same device with a "probable" suffix on Vendor.
    /// </summary>
    private static async Task<DiscoveredDevice?> TryConnectAsync(
        string ip, DeviceFingerprint fp, CancellationToken ct)
    {
        try
        {
            using var client = new TcpClient();
            var connectTask = client.ConnectAsync(ip, fp.Port);

            // timeout 800ms
            var timeout = Task.Delay(800, ct);
            // A cancelled token ends the delay early, so WhenAny returns it and the method returns
            // null rather than throwing. The caller's next cancellation check then raises the
            // exception.
            if (await Task.WhenAny(connectTask, timeout) != connectTask)
                return null;

            // WhenAny does not rethrow a faulted connect, so a refused connection shows up here as
            // not connected.
            if (!client.Connected) return null;

            // إرسال probe والتحقق من الرد
            var stream = client.GetStream();
            var probe = Encoding.ASCII.GetBytes(fp.Probe);
            await stream.WriteAsync(probe, 0, probe.Length, ct);

            // The reply gets a fixed 500 ms to arrive. DataAvailable only reports bytes already
            // received, so a slower answer is treated as no answer.
            await Task.Delay(500, ct);

            if (stream.DataAvailable)
            {
                var buf = new byte[256];
                // Only one read of up to 256 bytes is made, so the keyword must appear within that
                // first chunk.
                int read = await stream.ReadAsync(buf, 0, buf.Length, ct);
                var response = Encoding.ASCII.GetString(buf, 0, read);

                if (response.Contains(fp.ExpectedKeyword))
                    return new DiscoveredDevice
                    {
                        Ip       = ip,
                        Port     = fp.Port,
                        Vendor   = fp.Vendor,
                        Type     = fp.Type,
                        Protocol = fp.Protocol
                    };
            }

            // المنفذ مفتوح لكن الرد لم يتم التحقق منه — نضيفه كـ (محتمل)
            return new DiscoveredDevice
            {
                Ip       = ip,
                Port     = fp.Port,
                Vendor   = fp.Vendor + " (محتمل)",
                Type     = fp.Type,
                Protocol = fp.Protocol
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Holds devices in discovery order. It is changed only on the UI thread, through AddResult and
    /// the clear at the start of a scan.
    /// </summary>
    private readonly List<DiscoveredDevice> _found = [];

    /// <summary>
    /// Records the device and shows it as a card. The card has vendor, address, protocol and type
    /// on the left, and an add button on the right whose Tag holds the device.
    /// </summary>
    private void AddResult(DiscoveredDevice device)
    {
        _found.Add(device);
        ResultsScroll.Visibility = System.Windows.Visibility.Visible;
        EmptyState.Visibility    = System.Windows.Visibility.Collapsed;
        CountText.Text           = $"وجدنا {_found.Count} جهاز";
        Log($"✅ {device.Vendor} — {device.Ip}:{device.Port}");

        // بطاقة الجهاز
        var card = new Border
        {
            Background      = System.Windows.Media.Brushes.White,
            BorderBrush     = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(221, 232, 245)),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(8),
            Padding         = new Thickness(14, 12, 14, 12),
            Margin          = new Thickness(0, 0, 0, 8),
        };

        var grid = new Grid();
        // The star column takes the remaining width for the text, and the auto column sizes to the
        // button.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // معلومات الجهاز
        var info = new StackPanel { FlowDirection = System.Windows.FlowDirection.RightToLeft };

        var topRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        topRow.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Width = 8, Height = 8,
            Fill  = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(46, 204, 113)),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        topRow.Children.Add(new TextBlock
        {
            Text       = device.Vendor,
            FontSize   = 13,
            FontWeight = FontWeights.Bold,
            Foreground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(26, 42, 58))
        });

        info.Children.Add(topRow);
        info.Children.Add(new TextBlock
        {
            FontSize   = 11,
            Foreground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(138, 156, 180)),
            Margin     = new Thickness(14, 4, 0, 0),
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
            Text = $"{device.Ip}:{device.Port}  |  {device.Protocol}  |  {device.Type}"
        });

        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        // زر إضافة
        var btn = new System.Windows.Controls.Button
        {
            Content          = "إضافة",
            Tag              = device,
            FontSize         = 12,
            FontWeight       = FontWeights.Bold,
            Background       = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(39, 174, 96)),
            Foreground       = System.Windows.Media.Brushes.White,
            BorderThickness  = new Thickness(0),
            Cursor           = System.Windows.Input.Cursors.Hand,
            Padding          = new Thickness(16, 7, 16, 7),
        };
        // All card buttons share one handler, which reads the device back from Tag.
        btn.Click += BtnAddSingle_Click;

        Grid.SetColumn(btn, 1);
        grid.Children.Add(btn);

        card.Child = grid;
        ResultsList.Children.Add(card);
    }

    private void BtnAddSingle_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled after use, so the same card cannot submit its device twice.
        if (sender is not System.Windows.Controls.Button btn) return;
        if (btn.Tag is not DiscoveredDevice device) return;

        AddDevice(device);

        btn.Content    = "✅ تمت";
        btn.Background = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(138, 156, 180));
        btn.IsEnabled  = false;
    }

    private void BtnAddAll_Click(object sender, RoutedEventArgs e)
    {
        // Devices already saved count as added, because AddDevice returns true for them. The
        // window closes only when every device in _found is saved or already present.
        int added = 0;
        foreach (var device in _found)
            if (AddDevice(device)) added++;

        // A device that could not be saved is named in the log, and the window stays open on it.
        if (added < _found.Count)
        {
            MessageBox.Show($"تعذر حفظ {_found.Count - added} من {_found.Count} جهاز — راجع السجل.",
                "VelroNo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        MessageBox.Show(
            $"تم إضافة {_found.Count} جهاز بنجاح!\n\nاضغط 'إعادة تشغيل الخدمة' لتفعيلهم.",
            "VelroNo", MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
    }

    /// <summary>
    /// A device is identified by its driver name, Vendor plus the IP in parentheses. Because a
    /// probable device's Vendor carries the suffix, a verified and a probable entry for one IP get
    /// different names. Drivers are reloaded on every call, so a device saved earlier in an add-all
    /// loop is seen here.
    /// </summary>
    private bool AddDevice(DiscoveredDevice device)
    {
        try
        {
            // A device saved already, by its own button or an earlier add, keeps its driver, its
            // local port and its mapping.
            var drivers = DeviceDriver.LoadAll();
            if (drivers.Any(d => d.Device == device.Vendor + " (" + device.Ip + ")")) return true;
            var existing = drivers
                .Select(d => d.Port).ToHashSet();
            // Picks the lowest free local port from 5100 upward. For example, saved ports {5100,
            // 5101, 5103} give 5102.
            int port = 5100;
            while (existing.Contains(port)) port++;

            new DeviceDriver
            {
                Device        = device.Vendor + " (" + device.Ip + ")",
                Type          = device.Type,
                Protocol      = device.Protocol,
                Port          = port,
                Mapping       = [],
                RemoteIp      = device.Ip,
                RemotePort    = device.Port
            }.Save();

            DevicesAdded = true;
            Log($"✅ تم حفظ {device.Vendor} ({device.Ip})");
            return true;
        }
        catch (Exception ex)
        {
            // A failed save is logged and returns false. Other devices in an add-all loop are
            // still attempted.
            Log($"❌ خطأ في حفظ {device.Vendor}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The dispatch is not awaited, so Log can be called from any thread. The timestamp is taken
    /// when the dispatcher runs the lambda, not when Log was called.
    /// </summary>
    private void Log(string msg)
    {
        Dispatcher.InvokeAsync(() =>
        {
            LogText.Text += $"[{DateTime.Now:HH:mm:ss}] {msg}\n";
            LogScroll.ScrollToEnd();
        });
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Cancels a scan in progress before the window closes; before any scan, _cts is null and
        // nothing is cancelled.
        _cts?.Cancel();
        Close();
    }

    // ═══════════════════════════════════════
    // نماذج البيانات
    // ═══════════════════════════════════════
    private record DeviceFingerprint(
        string Vendor, string Type, string Protocol,
        int Port, string Probe, string ExpectedKeyword);

    /// <summary>
    /// Vendor may end with the "probable" suffix added in TryConnectAsync, and that text is carried
    /// into the saved driver name.
    /// </summary>
    private class DiscoveredDevice
    {
        public string Ip       { get; set; } = string.Empty;
        public int    Port     { get; set; }
        public string Vendor   { get; set; } = string.Empty;
        public string Type     { get; set; } = string.Empty;
        public string Protocol { get; set; } = string.Empty;
    }
}
