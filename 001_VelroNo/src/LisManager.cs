/*
 * Keeps one LIS connection per configured device and shows their state in a status indicator on
 * the main window. Initialize loads the pending queue and the driver list. CreateConnection then
 * picks a client, serial or server connection for each driver and routes its received messages to
 * OnMessageReceived, which queues them in PendingQueue and plays a sound. The static _connections
 * dictionary is keyed by device name and shared by GetStatus, Restart and Shutdown; Restart and
 * Shutdown stop and dispose each entry before clearing it. RefreshIndicator drives the indicator
 * and shows the pending count in preference to the ready-connection count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using VelroNo.Shared.Lis;

namespace VelroNo
{
    /// <summary>
    /// Manages LIS TCP/Serial listener lifecycle based on the configured device drivers.
    /// </summary>
    public static class LisManager
    {
        private static Window _mainWindow;
        /// <summary>
        /// Keyed by DeviceDriver.Device, so only the first driver with a given device name gets a
        /// connection. It holds only connections that were created and started without throwing,
        /// which makes its Count the number shown as ready.
        /// </summary>
        private static readonly Dictionary<string, ILisConnection> _connections = new();
        /// <summary>
        /// Replaced wholesale by LoadAll in Initialize and Restart; GetStatus reports every driver
        /// here, including ones that have no connection.
        /// </summary>
        private static List<DeviceDriver> _drivers = new();

        private static readonly System.Windows.Media.SolidColorBrush ColorActive
            = new(System.Windows.Media.Color.FromRgb(46, 204, 113));   // Green

        private static readonly System.Windows.Media.SolidColorBrush ColorListening
            = new(System.Windows.Media.Color.FromRgb(243, 156, 18));   // Orange

        private static readonly System.Windows.Media.SolidColorBrush ColorOff
            = new(System.Windows.Media.Color.FromRgb(149, 165, 166));  // Gray

        private static readonly System.Windows.Media.SolidColorBrush ColorPending
            = new(System.Windows.Media.Color.FromRgb(231, 76, 60));    // Red

        public static void Initialize(Window mainWindow)
        {
            _mainWindow = mainWindow;

            // Load pending queue and subscribe to changes
            PendingQueue.Load();
            // The refresh is posted through the application dispatcher rather than called
            // directly, so it runs on the UI thread whichever thread raises Changed; the
            // null-conditional skips it when there is no current Application.
            PendingQueue.Changed += () =>
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                    new Action(RefreshIndicator));

            _drivers = DeviceDriver.LoadAll();

            // With no drivers the indicator is hidden, unless results are already pending, in
            // which case RefreshIndicator shows the pending count.
            if (_drivers.Count == 0)
            {
                // Still show pending indicator even if no listeners configured
                if (PendingQueue.Count > 0) RefreshIndicator();
                else SetIndicator(false, ColorOff, string.Empty);
                return;
            }

            int started = 0;
            foreach (var driver in _drivers)
            {
                if (_connections.ContainsKey(driver.Device)) continue;
                var conn = CreateConnection(driver);
                // A null connection means the driver was not configured or failed to start; it is
                // left out of _connections and out of the ready count.
                if (conn == null) continue;
                _connections[driver.Device] = conn;
                started++;
            }

            RefreshIndicator();
        }

        // ── Create correct connection type based on driver settings ───────────

        private static ILisConnection CreateConnection(DeviceDriver driver)
        {
            // Schedules a callback onto the Application UI dispatcher
            Action<Action> dispatch = action =>
                System.Windows.Application.Current.Dispatcher.BeginInvoke(action);

            // Any exception while constructing or starting a connection yields null, so one
            // failing device is left out while the remaining drivers still start.
            try
            {
                // Connect mode: connect out to the device
                if (driver.IsConnectMode)
                {
                    // A connect-mode driver without a complete remote endpoint gets no connection
                    // rather than an error.
                    if (!driver.IsConnectConfigured) return null;
                    var con = new LisClient { DeviceName = driver.Device };
                    con.MessageReceived += msg =>
                    {
                        OnMessageReceived(msg, driver);
                        FlashIndicator(driver.Device);
                    };
                    con.Start(driver.RemoteIp, driver.RemotePort, dispatch);
                    return con;
                }
                // Serial (COM) mode
                else if (driver.IsSerialMode)
                {
                    if (!driver.IsSerialConfigured) return null;
                    // Unrecognised or empty parity text falls back to None; for example "Mark"
                    // maps to Parity.None. Stop bits on the next line likewise fall back to One.
                    var p = driver.Parity switch { "Even" => System.IO.Ports.Parity.Even, "Odd" => System.IO.Ports.Parity.Odd, _ => System.IO.Ports.Parity.None };
                    var s = driver.StopBits switch { "Two" => System.IO.Ports.StopBits.Two, "OnePointFive" => System.IO.Ports.StopBits.OnePointFive, _ => System.IO.Ports.StopBits.One };
                    var ser = new LisSerialClient { DeviceName = driver.Device };
                    ser.MessageReceived += msg =>
                    {
                        OnMessageReceived(msg, driver);
                        FlashIndicator(driver.Device);
                    };
                    ser.Start(driver.ComPort, driver.BaudRate, dispatch,
                              driver.DataBits, p, s);
                    return ser;
                }
                else
                {
                    // Default branch for drivers in neither connect nor serial mode: listen as a
                    // server on driver.Port.
                    var srv = new LisServer { DeviceName = driver.Device };
                    srv.MessageReceived += msg =>
                    {
                        OnMessageReceived(msg, driver);
                        FlashIndicator(driver.Device);
                    };
                    srv.Start(driver.Port, dispatch);
                    return srv;
                }
            }
            catch
            {
                // Socket/port bind failure must not crash the app
                return null;
            }
        }

        // Brief bright flash when a message arrives, then back to pending/listening
        private static void FlashIndicator(string deviceName)
        {
            SetIndicator(true, ColorActive, $"{deviceName} — نتيجة واردة");
            // After 6000 ms the indicator reverts through RefreshIndicator on the dispatcher. Each
            // message starts its own timer, so a second arrival inside the window schedules a
            // second refresh six seconds after it.
            System.Threading.Tasks.Task.Delay(6000).ContinueWith(_ =>
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                    new Action(RefreshIndicator)));
        }

        // ── Indicator helpers ───────────────────────────────────────────────────

        /// <summary>Refreshes indicator to show pending count or listening state.</summary>
        public static void RefreshIndicator()
        {
            int pending = PendingQueue.Count;
            // Pending results take priority: with 3 queued items the red dot and the pending count
            // show even while connections are listening. Only at zero does it show the number of
            // entries in _connections.
            if (pending > 0)
                SetIndicator(true, ColorPending, $"{pending} نتيجة بانتظار المراجعة");
            else
                SetIndicator(true, ColorListening, $"{_connections.Count} جهاز جاهز للاستقبال");
        }

        // ── Indicator ───────────────────────────────────────────────────────────

        private static void SetIndicator(bool visible, SolidColorBrush dotColor, string text)
        {
            // Works only against the concrete MainWindow, and the named elements are looked up on
            // every call. A missing LisIndicator panel makes the whole update a no-op, while a
            // missing dot or text block is just skipped.
            if (_mainWindow is not MainWindow mw) return;

            var indicator = mw.FindName("LisIndicator") as System.Windows.Controls.StackPanel;
            var dot = mw.FindName("LisDot") as System.Windows.Shapes.Ellipse;
            var statusText = mw.FindName("LisStatusText") as System.Windows.Controls.TextBlock;
            if (indicator == null) return;

            indicator.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (dot != null) dot.Fill = dotColor;
            if (statusText != null) statusText.Text = text;
        }

        // ── Message callback ────────────────────────────────────────────────────

        private static void OnMessageReceived(Hl7Message msg, DeviceDriver driver)
        {
            // The message is queued before the sound plays; the caller runs FlashIndicator after
            // this returns.
            PendingQueue.Add(msg, driver.Device);
            PlayAlert();
        }

        private static void PlayAlert()
        {
            // Any failure to play the system sound is swallowed, so the caller still goes on to
            // flash the indicator.
            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
        }

        // ── Query methods ───────────────────────────────────────────────────────

        public static List<(string device, int port, bool running)> GetStatus()
        {
            // The port reported is RemotePort for connect-mode drivers and Port for all others,
            // serial drivers included. The running flag is false when the device has no
            // connection.
            return _drivers.Select(d => (
                d.Device,
                d.IsConnectMode ? d.RemotePort : d.Port,
                _connections.ContainsKey(d.Device) && _connections[d.Device].IsRunning)).ToList();
        }

        /// <summary>
        /// Returns how many connections started on this pass, or 0 when no drivers are configured.
        /// </summary>
        public static int Restart()
        {
            // Stop all running connections
            foreach (var conn in _connections.Values)
            {
                // Errors from stopping or disposing one connection are ignored so the rest are
                // still stopped.
                try { conn.Stop(); conn.Dispose(); } catch { }
            }
            _connections.Clear();
            // Drivers are reloaded so that edited settings apply. If none remain, the indicator is
            // hidden whether or not results are pending.
            _drivers = DeviceDriver.LoadAll();

            if (_drivers.Count == 0)
            {
                SetIndicator(false, ColorOff, string.Empty);
                return 0;
            }

            int started = 0;
            foreach (var driver in _drivers)
            {
                if (_connections.ContainsKey(driver.Device)) continue;
                var conn = CreateConnection(driver);
                if (conn == null) continue;
                _connections[driver.Device] = conn;
                started++;
            }

            RefreshIndicator();
            return started;
        }

        /// <summary>
        /// Stops and disposes every connection and empties the dictionary. _drivers is left as it
        /// is, so GetStatus still lists each driver, as not running.
        /// </summary>
        public static void Shutdown()
        {
            foreach (var conn in _connections.Values)
            {
                try { conn.Stop(); conn.Dispose(); } catch { }
            }
            _connections.Clear();
        }
    }
}
