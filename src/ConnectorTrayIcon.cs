/// <summary>
/// Shows a Windows notification-area icon for the connector on its own STA thread and ties the
/// icon's lifetime to the host. Start decides whether to show it at all, then StartThread runs a
/// WinForms message loop around a TrayApplicationContext that builds the menu and subscribes to the
/// host's started, stopping and stopped signals. Those signals and Dispose reach the tray thread
/// only through Post, which drops queued work once closing is set. Icons are rebuilt per state,
/// from a badge image when one is found or drawn by hand otherwise, each with a coloured status
/// dot.
/// </summary>
internal sealed class ConnectorTrayIcon : IDisposable
{
    private readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime;
    private readonly string listenUrl;
    /// <summary>
    /// Set by the tray thread once context is assigned, or when startup fails, so StartThread can
    /// stop waiting.
    /// </summary>
    private readonly ManualResetEventSlim ready = new ManualResetEventSlim(false);
    private Thread? trayThread;
    /// <summary>
    /// Null until the tray thread builds it, and stays null if that fails, which is why Dispose
    /// uses a null-conditional call.
    /// </summary>
    private TrayApplicationContext? context;

    private ConnectorTrayIcon(Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime, string listenUrl)
    {
        this.lifetime = lifetime;
        // Only the first entry of a semicolon-separated URL list is kept, so the menu label, the
        // status link and the copied text all use one address.
        this.listenUrl = PrimaryUrl(listenUrl);
    }

    public static ConnectorTrayIcon? Start(Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime, string listenUrl)
    {
        // The first variable takes precedence whenever it is set, so the second is read only when
        // the first is absent; only the exact value "0" disables the tray.
        var disabled = Environment.GetEnvironmentVariable("OBDETRA_CONNECTOR_TRAY")
            ?? Environment.GetEnvironmentVariable("VDCORE_CONNECTOR_TRAY");
        // Returns null instead of failing off Windows, in non-interactive sessions such as
        // services, or when disabled, so callers must accept a null result.
        if (!OperatingSystem.IsWindows() || !Environment.UserInteractive || string.Equals(disabled, "0", StringComparison.OrdinalIgnoreCase))
            return null;

        var tray = new ConnectorTrayIcon(lifetime, listenUrl);
        tray.StartThread();
        return tray;
    }

    public void Dispose()
    {
        // Closing is posted to the tray thread because Dispose may run on any thread; if the tray
        // never started, context is null and nothing is closed.
        context?.RequestCloseFromAnyThread();
        ready.Dispose();
    }

    private void StartThread()
    {
        trayThread = new Thread(() =>
        {
            try
            {
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                context = new TrayApplicationContext(lifetime, listenUrl);
                // Signalled before Run because Run blocks until the loop exits; the waiting thread
                // only needs to know that context exists.
                ready.Set();
                System.Windows.Forms.Application.Run(context);
            }
            catch
            {
                // Any failure during startup or in the loop is swallowed and the event is still
                // set, so the connector keeps running without a tray icon and StartThread does not
                // wait out its full timeout.
                ready.Set();
            }
        })
        {
            // A background thread never keeps the process alive after the host has shut down.
            IsBackground = true,
            Name = "ObdeTra Connector Tray",
        };
        // WinForms controls and the clipboard need a single-threaded apartment, and the state must
        // be set before Start.
        trayThread.SetApartmentState(ApartmentState.STA);
        trayThread.Start();
        // Waits at most three seconds and ignores the result, so Start can return while context is
        // still null.
        ready.Wait(TimeSpan.FromSeconds(3));
    }

    private static string PrimaryUrl(string urls)
    {
        // "A; B" yields "A"; input made only of separators or whitespace has no entries, so the
        // connector's default URL is used.
        return urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault()
            ?? ConnectorListenUrls.Default;
    }

    /// <summary>
    /// Owns the notify icon and its menu, and changes them only on the tray thread where it was
    /// constructed.
    /// </summary>
    private sealed class TrayApplicationContext : System.Windows.Forms.ApplicationContext
    {
        private const string PublicVDCoreUrl = "https://vdcore.example/vdcore/";
        private readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime;
        private readonly string listenUrl;
        private readonly SynchronizationContext syncContext;
        private readonly System.Windows.Forms.NotifyIcon notifyIcon;
        private readonly System.Windows.Forms.ToolStripMenuItem statusItem;
        private readonly System.Windows.Forms.ToolStripMenuItem urlItem;
        /// <summary>
        /// Set once by CloseFromHost and read only on the tray thread; it makes closing idempotent
        /// and stops later posted updates from touching a disposed icon.
        /// </summary>
        private bool closing;

        public TrayApplicationContext(Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime, string listenUrl)
        {
            this.lifetime = lifetime;
            this.listenUrl = listenUrl;
            // Before Application.Run starts, Current can be null on this thread, so a WinForms
            // context bound to this thread is created; posted work runs once the message loop is
            // pumping.
            syncContext = SynchronizationContext.Current ?? new System.Windows.Forms.WindowsFormsSynchronizationContext();
            // Disabled items act as read-only labels; statusItem's text is replaced by SetStatus.
            statusItem = new System.Windows.Forms.ToolStripMenuItem("Starting") { Enabled = false };
            urlItem = new System.Windows.Forms.ToolStripMenuItem(listenUrl) { Enabled = false };

            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem("VDCore Connector") { Enabled = false });
            menu.Items.Add(statusItem);
            menu.Items.Add(urlItem);
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add("Open VDCore", null, (_, _) => OpenUrl(PublicVDCoreUrl));
            menu.Items.Add("Open Connector Status", null, (_, _) => OpenUrl(listenUrl + "/api/v1/status"));
            menu.Items.Add("Copy Local URL", null, (_, _) => System.Windows.Forms.Clipboard.SetText(listenUrl));
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add("Exit Connector", null, (_, _) => RequestExit());

            notifyIcon = new System.Windows.Forms.NotifyIcon
            {
                ContextMenuStrip = menu,
                Icon = TellaVanTrayIcon.Create("starting"),
                Text = Tooltip("VDCore Connector starting"),
                Visible = true
            };
            // Double-clicking the icon opens the same page as the first action in the menu.
            notifyIcon.DoubleClick += (_, _) => OpenUrl(PublicVDCoreUrl);

            // Host callbacks fire on host threads, so each is posted here; if a token has already
            // fired, Register runs its callback at once, which still only queues a post.
            lifetime.ApplicationStarted.Register(() => Post(() => SetStatus("Online", "VDCore Connector online", "online")));
            lifetime.ApplicationStopping.Register(() => Post(() => SetStatus("Stopping", "VDCore Connector stopping", "stopping")));
            // Closing the icon ends the message loop, so the tray thread finishes after the host
            // has stopped.
            lifetime.ApplicationStopped.Register(() => Post(CloseFromHost));
        }

        public void RequestCloseFromAnyThread()
        {
            Post(CloseFromHost);
        }

        public void CloseFromHost()
        {
            // Both a host signal and Dispose can post a close, so the second call must return
            // without touching the already disposed icon.
            if (closing)
                return;
            closing = true;
            notifyIcon.Visible = false;
            // Hidden first, then disposed, so no icon is left showing.
            notifyIcon.Dispose();
            // Ends Application.Run on the tray thread, letting the thread finish.
            ExitThread();
        }

        private void RequestExit()
        {
            // Runs on the tray thread from a menu click, so it updates directly; the host's later
            // stopping and stopped posts are dropped because CloseFromHost has already set
            // closing.
            SetStatus("Stopping", "VDCore Connector stopping", "stopping");
            lifetime.StopApplication();
            CloseFromHost();
        }

        private void SetStatus(string status, string tooltip, string iconState)
        {
            statusItem.Text = status;
            notifyIcon.Text = Tooltip(tooltip);
            // Each Create call builds a new Icon, so the replaced one is freed, and only after the
            // new one is assigned so the notify icon never holds a disposed icon.
            var oldIcon = notifyIcon.Icon;
            notifyIcon.Icon = TellaVanTrayIcon.Create(iconState);
            oldIcon?.Dispose();
        }

        private void Post(Action action)
        {
            syncContext.Post(_ =>
            {
                // Re-checked when the work runs, not when it is posted, because a close may be
                // queued between the two.
                if (!closing)
                    action();
            }, null);
        }

        private static void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                // Tray utility actions are best-effort; the connector must stay alive if a URL handler is unavailable.
            }
        }

        /// <summary>
        /// Keeps at most 63 characters, so a 70-character text keeps its first 63; the status texts
        /// used here are shorter and pass unchanged.
        /// </summary>
        private static string Tooltip(string text)
        {
            return text.Length <= 63 ? text : text[..63];
        }
    }

    /// <summary>
    /// Builds 64 by 64 icons whose status dot and, for the drawn mark, shield colour follow the
    /// state string.
    /// </summary>
    private static class TellaVanTrayIcon
    {
        private static readonly System.Drawing.Color OnlineBlue = System.Drawing.Color.FromArgb(56, 132, 232);
        private static readonly System.Drawing.Color StartingBlue = System.Drawing.Color.FromArgb(84, 128, 190);
        private static readonly System.Drawing.Color StoppingGray = System.Drawing.Color.FromArgb(90, 98, 110);
        private static readonly System.Drawing.Color OnlineGreen = System.Drawing.Color.FromArgb(32, 196, 97);
        private static readonly System.Drawing.Color StartingAmber = System.Drawing.Color.FromArgb(246, 178, 60);

        public static System.Drawing.Icon Create(string state)
        {
            // If the badge file is missing, unreadable or not a valid image, the hand-drawn mark
            // below is used instead.
            var badgePath = ResolveBadgePath();
            if (!string.IsNullOrWhiteSpace(badgePath) && System.IO.File.Exists(badgePath))
            {
                try
                {
                    return CreateFromBadge(badgePath, state);
                }
                catch
                {
                    // Fall back to the generated mark if the badge image cannot be loaded.
                }
            }

            using var bitmap = new System.Drawing.Bitmap(64, 64);
            using var graphics = System.Drawing.Graphics.FromImage(bitmap);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.Clear(System.Drawing.Color.Transparent);

            // Any state other than "online" or "stopping", including "starting", gets the starting
            // colour.
            var shieldColor = state switch
            {
                "online" => OnlineBlue,
                "stopping" => StoppingGray,
                _ => StartingBlue,
            };

            using var shield = new System.Drawing.Drawing2D.GraphicsPath();
            shield.AddPolygon(new[]
            {
                new System.Drawing.PointF(8, 8),
                new System.Drawing.PointF(56, 8),
                new System.Drawing.PointF(53, 43),
                new System.Drawing.PointF(32, 59),
                new System.Drawing.PointF(11, 43),
            });

            using (var brush = new System.Drawing.SolidBrush(shieldColor))
            using (var ringBrush = new System.Drawing.SolidBrush(System.Drawing.Color.White))
            using (var ringPen = new System.Drawing.Pen(System.Drawing.Color.White, 4) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
            {
                graphics.FillPath(brush, shield);
                // The white outline is drawn after the fill so it stays visible over the shield
                // edge.
                graphics.DrawPath(ringPen, shield);

                using var wavePen = new System.Drawing.Pen(shieldColor, 6)
                {
                    StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round,
                    LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
                };
                graphics.DrawLines(wavePen, new[]
                {
                    new System.Drawing.PointF(12, 11),
                    new System.Drawing.PointF(24, 21),
                    new System.Drawing.PointF(32, 18),
                    new System.Drawing.PointF(40, 21),
                    new System.Drawing.PointF(52, 11),
                });

                using var font = new System.Drawing.Font("Arial", 25, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
                using var format = new System.Drawing.StringFormat
                {
                    Alignment = System.Drawing.StringAlignment.Center,
                    LineAlignment = System.Drawing.StringAlignment.Center,
                };
                graphics.DrawString("BS", font, ringBrush, new System.Drawing.RectangleF(7, 16, 50, 34), format);
            }

            // Drawn last so the dot sits on top of the shield and its text.
            DrawStatusDot(graphics, state);

            return ToIcon(bitmap);
        }

        private static System.Drawing.Icon CreateFromBadge(string path, string state)
        {
            using var source = System.Drawing.Image.FromFile(path);
            using var bitmap = new System.Drawing.Bitmap(64, 64);
            using var graphics = System.Drawing.Graphics.FromImage(bitmap);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.Clear(System.Drawing.Color.Transparent);
            DrawZoomedBadge(graphics, source);
            DrawStatusDot(graphics, state);
            return ToIcon(bitmap);
        }

        private static void DrawZoomedBadge(System.Drawing.Graphics graphics, System.Drawing.Image source)
        {
            // Trims 7% from the left and 3% from the top and keeps 86% of the width and 90% of the
            // height; a 200 by 200 source gives a crop at (14, 6) sized 172 by 180.
            var crop = new System.Drawing.RectangleF(
                source.Width * 0.07f,
                source.Height * 0.03f,
                source.Width * 0.86f,
                source.Height * 0.90f);
            // The target rectangle runs from -2 to 66 across and -5 to 71 down, past the 64-pixel
            // bitmap, so the edges are clipped and the badge appears slightly zoomed.
            graphics.DrawImage(source, new System.Drawing.RectangleF(-2, -5, 68, 76), crop, System.Drawing.GraphicsUnit.Pixel);
        }

        private static void DrawStatusDot(System.Drawing.Graphics graphics, string state)
        {
            var color = state switch
            {
                "online" => OnlineGreen,
                "stopping" => StoppingGray,
                _ => StartingAmber,
            };
            // A dark, nearly opaque 14-pixel disc sits behind an 8-pixel dot; both are centred at
            // (55, 55), so the dot stands out on any background.
            using var cutBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(245, 10, 14, 20));
            using var dotBrush = new System.Drawing.SolidBrush(color);
            graphics.FillEllipse(cutBrush, 48, 48, 14, 14);
            graphics.FillEllipse(dotBrush, 51, 51, 8, 8);
        }

        private static string? ResolveBadgePath()
        {
            var configured = Environment.GetEnvironmentVariable("OBDETRA_CONNECTOR_TRAY_BADGE")
                ?? Environment.GetEnvironmentVariable("VDCORE_CONNECTOR_TRAY_BADGE");
            // Surrounding quotes are stripped so a quoted path still works; existence is checked
            // in Create, so a configured path that is missing skips the directory search and falls
            // back to the drawn mark.
            if (!string.IsNullOrWhiteSpace(configured))
                return configured.Trim().Trim('"');

            // Walks upward from the application's base directory to the filesystem root and takes
            // the first matching asset.
            var dir = new System.IO.DirectoryInfo(AppContext.BaseDirectory);
            while (dir is not null)
            {
                var candidate = System.IO.Path.Combine(dir.FullName, "assets", "images", "tellavan-shield.png");
                if (System.IO.File.Exists(candidate))
                    return candidate;
                dir = dir.Parent;
            }

            return null;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr handle);

        private static System.Drawing.Icon ToIcon(System.Drawing.Bitmap bitmap)
        {
            // Icon.FromHandle does not take ownership of the handle, so a clone that owns its own
            // data is returned and the handle from GetHicon is destroyed in finally.
            var handle = bitmap.GetHicon();
            try
            {
                using var icon = System.Drawing.Icon.FromHandle(handle);
                return (System.Drawing.Icon)icon.Clone();
            }
            finally
            {
                DestroyIcon(handle);
            }
        }
    }
}
