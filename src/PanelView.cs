/*
 * Reads LTE cell broadcast information from the receiver's I/Q stream and shows it in a docked
 * panel. Read takes one capture from Capture, pipes the bytes to an external decoder process
 * through Decode, and shows the bilingual text; with Auto refresh it repeats about once a second.
 * Scan instead retunes through one operator's preset carriers, takes three captures per carrier,
 * and builds a TreeView of detected physical cell IDs through RecordCells. Decoding and scanning
 * exclude each other through the active and scanRun token sources. A 300 ms timer calls
 * CheckSource, which cancels all work and disables the controls whenever an unsupported source is
 * selected.
 */
using SDRSharp.Common;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SDRSharp.LorraNo
{
    internal sealed class PanelView : UserControl
    {
        readonly ISharpControl host;
        readonly Capture capture;
        readonly Button read;
        readonly TextBox report;
        readonly Label latest;
        readonly Control presets;
        readonly CheckBox live;
        /// <summary>
        /// Drives Auto refresh: Read stops it on entry and restarts it at the end with a shortened
        /// interval, so cycles start about one second apart.
        /// </summary>
        readonly System.Windows.Forms.Timer refresh = new() { Interval = 1000 };
        /// <summary>
        /// Polls the selected source every 300 ms so switching to an unsupported front end is
        /// noticed without any user action.
        /// </summary>
        readonly System.Windows.Forms.Timer sourceMonitor = new() { Interval = 300 };
        /// <summary>
        /// Non-null only while a Read is in flight; it blocks re-entry into Read and Scan, and
        /// cancelling it aborts the capture wait and kills the decoder.
        /// </summary>
        CancellationTokenSource? active;
        /// <summary>
        /// displayedGeneration, displayedHz and displayedRate identify the reception the shown text
        /// belongs to; the previous* fields and consecutive count repeated identical PCIs in
        /// narrowband mode.
        /// </summary>
        int displayedGeneration = -1, pendingRank, previousGeneration = -1, previousPci = -1, consecutive;
        /// <summary>
        /// Environment.TickCount64 value in milliseconds before which live mode will not replace
        /// the shown report; 0 means nothing has been shown since the last reset.
        /// </summary>
        long displayedHz, nextDisplay, previousHz;
        double displayedRate, previousRate;
        /// <summary>
        /// shownMiss records that a no-sync result has already been shown; warningShown limits the
        /// compatibility dialog to once per period of visibility.
        /// </summary>
        bool shownMiss, warningShown;
        /// <summary>
        /// Starts as null so the first CheckSource call always counts as a transition and applies
        /// the full UI state.
        /// </summary>
        bool? available;
        /// <summary>
        /// Best live-mode result held back until nextDisplay passes; pendingRank is its quality
        /// score.
        /// </summary>
        string? pending;
        const string ScanTitle = "事業者をスキャン / Scan operator";
        readonly Button scanButton;
        readonly TreeView scanMap;
        /// <summary>
        /// Non-null while a scan runs; pressing the scan button again cancels it instead of
        /// starting another.
        /// </summary>
        CancellationTokenSource? scanRun;
        readonly Button copyTree;
        const string CompatibilityWarning = "Plugin only compatible with AOR IQ receivers.\r\nこのプラグインはAOR IQ受信機にのみ対応しています。";

        /// <summary>
        /// Preset carriers in kHz; 1842500 is shown on its button as 1842.5 MHz and tuned as
        /// 1842500000 Hz.
        /// </summary>
        static readonly (string Name, int[] Kilohertz)[] networks =
        {
            ("楽天モバイル / Rakuten", new[] { 771500, 1835000, 1842500 }),
            ("NTTドコモ / NTT Docomo", new[] { 1870000, 788000, 882500, 885000, 887500, 1503400, 2135500, 2137600, 2140000, 2142400 }),
            ("au / KDDI", new[] { 778000, 865000, 867500, 1490900, 1815000, 2120000, 2122500, 2125000 }),
            ("ソフトバンク / SoftBank", new[] { 798000, 947800, 955000, 1480900, 1852500, 2157500, 2160000 })
        };

        internal PanelView(ISharpControl control, Capture hook)
        {
            host = control; capture = hook;
            Width = 330; Height = 465;
            read = new Button { Text = "基地局情報を取得 / Decode", Dock = DockStyle.Top, Height = 32 };
            report = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
            latest = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 24, AutoEllipsis = true };
            live = new() { Text = "自動更新 / Auto refresh", Dock = DockStyle.Top, Height = 26 };
            scanButton = new() { Text = ScanTitle, Dock = DockStyle.Top, Height = 30 };
            scanMap = new() { Visible = false, Dock = DockStyle.Fill, ShowLines = true, Scrollable = true, AccessibleName = "日本のLTE受信マップ / Japan LTE reception map" };
            copyTree = new() { Text = "ツリーをコピー / Copy tree", Visible = false, Dock = DockStyle.Bottom, Height = 30 };
            // Docking follows the reverse of the add order, so the presets group, added last, sits
            // at the very top; report and scanMap share the Fill area and only one is visible at a
            // time.
            Controls.Add(scanMap);
            Controls.Add(report);
            Controls.Add(copyTree);
            Controls.Add(latest);
            Controls.Add(live);
            Controls.Add(read);
            presets = BuildPresets();
            Controls.Add(presets);
            report.Text = "SDR# の中心周波数を LTE FDD 下りキャリアに合わせてください。";
            read.Click += Read;
            scanMap.VisibleChanged += (_, _) => copyTree.Visible = scanMap.Visible;
            copyTree.Click += (_, _) => CopyScanTree();
            refresh.Tick += Read;
            live.CheckedChanged += LiveChanged;
            // Hiding the panel re-arms the warning, so it appears again when the panel is shown
            // while the source is still unsupported.
            VisibleChanged += (_, _) =>
            {
                if (!Visible)
                    warningShown = false;
            };
            sourceMonitor.Tick += (_, _) =>
            {
                // The dialog is shown only for an unsupported source, once, and only when the
                // panel is on screen with a handle and a parent to own the dialog.
                if (CheckSource() || warningShown ||
                    !Visible || !IsHandleCreated || Parent is null)
                    return;
                warningShown = true;
                MessageBox.Show(this, CompatibilityWarning, string.Empty,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
            // The first check sets available and the control states before the timer starts
            // polling.
            CheckSource();
            sourceMonitor.Start();
        }

        /// <summary>
        /// Returns whether the selected source matches one exact type name in one exact assembly; a
        /// SourceType getter that throws counts as unsupported.
        /// </summary>
        bool CheckSource()
        {
            Type? source = null;
            try { source = host.SourceType; }
            catch (Exception) { }
            var supported = source?.FullName == "SDRSharp.FrontEnds.AOR.AORIO" && source.Assembly.GetName().Name == "SDRSharp.AOR";
            // The UI is changed only when support flips, so frequent calls from the timer and from
            // Read and Scan cost nothing otherwise.
            if (available == supported) return supported;
            available = supported;
            if (supported) warningShown = false;
            if (!supported)
            {
                // Leaving support cancels the scan and the decode, invalidates the capture, and
                // unchecks Auto refresh, which also runs LiveChanged.
                refresh.Stop(); scanRun?.Cancel();
                scanMap.Visible = false; report.Visible = true;
                active?.Cancel(); capture.Invalidate(); live.Checked = false;
                consecutive = 0; ResetDisplay();
            }
            // Decode stays disabled while a Read is still in flight, even when the source is
            // supported.
            read.Enabled = supported && active is null;
            presets.Enabled = live.Enabled = supported;
            report.Text = supported
                ? "LTE 下り周波数に合わせてください / Tune to an LTE downlink."
                : CompatibilityWarning;
            return supported;
        }

        /// <summary>
        /// Builds the presets group: the scan button, an operator list and a wrapping panel holding
        /// one tune button per carrier of the selected operator.
        /// </summary>
        Control BuildPresets()
        {
            var group = new GroupBox
            {
                Text = "日本 LTE プリセット / Japan LTE presets",
                Dock = DockStyle.Top,
                Height = 185
            };
            var operators = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Preset operator" };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true };
            group.Controls.Add(buttons);
            group.Controls.Add(operators);
            group.Controls.Add(scanButton);
            // Scan receives the list and the button panel so it can disable them while it retunes
            // the receiver.
            scanButton.Click += (_, _) => Scan(operators, buttons);
            foreach (var (name, _) in networks) operators.Items.Add(name);
            operators.SelectedIndexChanged += (_, _) =>
            {
                buttons.SuspendLayout();
                try
                {
                    while (buttons.Controls.Count > 0) buttons.Controls[0].Dispose();
                    var (name, channels) = networks[operators.SelectedIndex];
                    foreach (var kHz in channels)
                    {
                        // Invariant formatting keeps the dot decimal separator: 771500 kHz / 1000
                        // gives "771.5 MHz".
                        var label = FormattableString.Invariant($"{name}  {kHz / 1000m:0.0} MHz");
                        var preset = new Button
                        {
                            Text = label,
                            AutoSize = true,
                            AutoSizeMode = AutoSizeMode.GrowAndShrink,
                            FlatStyle = FlatStyle.Standard,
                            Tag = kHz * 1000L
                        };
                        // The Tag holds the frequency in Hz as a long, so the unboxing cast here
                        // must use the same type.
                        preset.Click += (_, _) => TunePreset((long)preset.Tag, label);
                        buttons.Controls.Add(preset);
                    }
                    buttons.AutoScrollPosition = Point.Empty;
                }
                finally { buttons.ResumeLayout(); }
            };
            // Selecting index 0 fires the handler above and fills the buttons for the first
            // operator.
            operators.SelectedIndex = 0;
            return group;
        }

        void TunePreset(long hz, string label)
        {
            try
            {
                // Presets are ignored during a scan, because the scan retunes the receiver itself.
                if (!CheckSource() || scanRun is not null) return;
                scanMap.Visible = false;
                report.Visible = true;
                if (!host.SourceIsTunable || host.CenterFrequencyIsLocked)
                {
                    report.Text = "中心周波数を変更できません / Source is fixed or center frequency is locked.";
                    return;
                }
                // Invalidating the capture and resetting the display before retuning keeps a
                // capture already in flight from being credited to the new frequency.
                capture.Invalidate();
                consecutive = 0; ResetDisplay();
                host.ResetFrequency(hz, hz);
                // If the receiver settles on a different center than requested, the actual center
                // is shown instead of the preset label.
                report.Text = host.CenterFrequency == hz
                    ? label
                    : $"SDR# center: {host.CenterFrequency / 1e6:F3} MHz";
            }
            catch (Exception error) { report.Text = error.Message; }
        }
        /// <summary>
        /// Clears all live-mode holding state; setting displayedGeneration to -1 makes the next
        /// Read treat the reception as changed.
        /// </summary>
        void ResetDisplay()
        {
            pending = null; pendingRank = 0; nextDisplay = 0; shownMiss = false;
            displayedGeneration = -1; latest.Text = "";
        }

        void LiveChanged(object? sender, EventArgs e)
        {
            // Restarting the streak count on every toggle keeps snapshot counts from different
            // live sessions from merging.
            refresh.Stop(); consecutive = 0;
            if (live.Checked)
            {
                ResetDisplay();
                read.Enabled = false;
                if (active is null) Read(this, EventArgs.Empty);
            }
            else
            {
                latest.Text = "停止中 / Paused";
                // Cancelling only ends the Read; active stays set until Read's finally block
                // clears it, so Decode remains disabled until then.
                active?.Cancel();
                read.Enabled = active is null;
            }
        }

        /// <summary>
        /// Shared handler for the Decode button and the refresh timer; it performs one capture and
        /// decode cycle and schedules the next one in live mode.
        /// </summary>
        async void Read(object? sender, EventArgs? e)
        {
            refresh.Stop();
            if (active is not null || scanRun is not null || IsDisposed || !CheckSource()) return;
            scanMap.Visible = false; report.Visible = true;
            read.Enabled = false;
            var elapsed = Stopwatch.StartNew();
            // One 90 second budget covers the capture wait and the decoder run; storing it in
            // active lets other handlers cancel this cycle.
            using var timeout = new CancellationTokenSource();
            active = timeout;
            timeout.CancelAfter(TimeSpan.FromSeconds(90));
            try
            {
                // The rate seen by the capture is preferred; the host's input rate is used while
                // the capture has none yet.
                var rate = capture.SampleRate;
                if (rate <= 0) rate = host.InputSampleRate;
                if (!host.IsPlaying)
                    throw new InvalidOperationException("受信を開始してください / Start SDR# reception.");
                if (rate < 600_000 || rate > 61_440_000)
                    throw new InvalidOperationException("対応 I/Q レート 0.600–61.44 MS/s");
                var hz = host.CenterFrequency;
                var generation = Volatile.Read(ref capture.Generation);
                // Any change of capture generation, center frequency or rate drops the held
                // results, because they describe different reception.
                var changed = displayedGeneration != generation || displayedHz != hz || displayedRate != rate;
                if (changed)
                {
                    ResetDisplay();
                    displayedGeneration = generation;
                    displayedHz = hz;
                    displayedRate = rate;
                }
                // In live mode the Acquiring text appears only after a change, so the last result
                // stays readable between cycles.
                if (!live.Checked || changed)
                    report.Text = $"{hz / 1e6:F3} MHz · {rate / 1e6:F3} MS/s\r\n" +
                        "取得中 / Acquiring…";
                // The capture must complete within 5 seconds; a timeout raises TimeoutException,
                // which the catch block treats as a real error.
                var samples = await capture.Begin(rate).WaitAsync(TimeSpan.FromSeconds(5), timeout.Token);
                // A generation change during the capture means the reception changed under it, so
                // the samples are discarded as a cancellation.
                if (!CheckSource() || generation != Volatile.Read(ref capture.Generation))
                    throw new OperationCanceledException();
                var captured = DateTime.Now;
                var output = await Decode(samples, rate, timeout.Token);
                timeout.Token.ThrowIfCancellationRequested();
                if (!CheckSource() || generation != Volatile.Read(ref capture.Generation))
                    throw new OperationCanceledException();
                // Ranks result quality: 0 no sync, 1 a PCI line, 2 a confirmed MIB, plus 2 for
                // SIB1 or extra PCIs; "PCI 12" with SIB1 text ranks 3.
                int rank = output.StartsWith("PCI ") ? 1 : 0;
                if (output.Contains("MIB confirmed") || output.StartsWith("MIB  PCI")) rank = 2;
                if (output.Contains("SIB1  PLMN") || output.Contains("Additional PCIs:")) rank += 2;
                // Below 1.2 MS/s the output is marked narrowband, and a run of identical PCIs at
                // the same generation, frequency and rate is counted: 1, 2, 3 and so on.
                if (rate < 1_200_000)
                {
                    var first = output.Split('\n')[0].Trim();
                    if (first.StartsWith("PCI ") && int.TryParse(first.AsSpan(4), out int identity))
                    {
                        bool same = generation == previousGeneration &&
                            previousHz == hz && previousRate == rate &&
                            identity == previousPci;
                        consecutive = same ? consecutive + 1 : 1;
                        previousGeneration = generation;
                        previousPci = identity; previousRate = rate; previousHz = hz;
                        // The count line is inserted just after the first line of the decoder
                        // output.
                        output = output.Insert(output.IndexOf('\n') + 1,
                            $"連続一致 / Consecutive snapshots: {consecutive}\n");
                    }
                    else consecutive = 0;
                    output = "狭帯域 LTE 同期 / Narrowband sync\n" + output;
                }
                else consecutive = 0;
                string result = $"{hz / 1e6:F3} MHz · {rate / 1e6:F3} MS/s · 120 ms\r\n" +
                    $"取得 / Captured {captured:HH:mm:ss}\r\n{ResultDisplay.Bilingual(output)}";
                string outcome = rank > 0 ? "検出 / Detected" : "同期未確認 / No sync";
                latest.Text = $"最新 / Latest {captured:HH:mm:ss}  {outcome}";
                var now = Environment.TickCount64;
                // Results show at once outside live mode; in live mode only the first miss is
                // shown, and only before anything has been displayed.
                if (!live.Checked || (rank == 0 && nextDisplay == 0 && !shownMiss))
                {
                    report.Text = result; shownMiss = rank == 0;
                }
                if (live.Checked)
                {
                    // Live mode holds the best result and shows it at most once every 8 seconds:
                    // after a display at t=0, rank 3 at t=2 s is held, rank 1 at t=3 s does not
                    // replace it, and it appears at t=8 s.
                    if (rank > 0 && rank >= pendingRank)
                    {
                        pending = result; pendingRank = rank;
                    }
                    if (pending is not null && now >= nextDisplay)
                    {
                        report.Text = pending;
                        pending = null; pendingRank = 0; nextDisplay = now + 8000;
                    }
                }
            }
            catch (Exception failure)
            {
                consecutive = 0;
                // Errors stay silent when the source went unsupported or when the cancellation
                // came from unchecking Auto refresh.
                if (!IsDisposed && !Disposing && CheckSource() &&
                    (!timeout.IsCancellationRequested || live.Checked))
                {
                    latest.Text = failure is OperationCanceledException
                        ? "受信変更 / Reception changed" : failure.Message;
                    if (failure is not OperationCanceledException)
                        report.Text = failure.Message;
                    // Live mode survives only a reception-change cancellation during playback
                    // within the 90 second budget; anything else turns it off.
                    if (!host.IsPlaying || failure is not OperationCanceledException ||
                        elapsed.Elapsed.TotalSeconds >= 89)
                        live.Checked = false;
                }
            }
            finally
            {
                capture.Finish();
                active = null;
                if (!IsDisposed && !Disposing)
                {
                    read.Enabled = CheckSource() && !live.Checked;
                    if (live.Checked)
                    {
                        // A 400 ms cycle leaves a 600 ms wait; a cycle over one second waits 1 ms.
                        refresh.Interval = (int)Math.Max(
                            1, 1000 - elapsed.ElapsedMilliseconds);
                        refresh.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Starts the decoder executable that sits beside the plugin assembly, passes the rate as a
        /// round-trip invariant string, streams the samples to its standard input and returns its
        /// standard output.
        /// </summary>
        static async Task<string> Decode(byte[] samples, double rate, CancellationToken token)
        {
            var directory = Path.GetDirectoryName(typeof(LtePlugin).Assembly.Location)!;
            var info = new ProcessStartInfo(Path.Combine(directory, "LteBroadcast.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.ArgumentList.Add(rate.ToString("R", CultureInfo.InvariantCulture));
            using var proc = Process.Start(info) ?? throw new IOException("LTE decoder failed to start.");
            // Cancellation kills the process, which ends the pending reads and writes; a process
            // that has already exited is ignored.
            using var registration = token.Register(() =>
            {
                try { if (!proc.HasExited) proc.Kill(); }
                catch (InvalidOperationException) { }
            });
            // The output read starts before the samples are written, so a decoder writing while it
            // still reads cannot stall on a full pipe.
            var output = proc.StandardOutput.ReadToEndAsync(token);
            await proc.StandardInput.BaseStream.WriteAsync(samples, token);
            // Closing standard input tells the decoder that the sample stream has ended.
            proc.StandardInput.Close();
            await proc.WaitForExitAsync(token);
            // A non-zero exit code becomes an IOException even if some text was produced.
            if (proc.ExitCode != 0)
                throw new IOException($"LTE decoder exited ({proc.ExitCode}).");
            return await output;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancels the scan and any Read in flight and invalidates the capture before the
                // timers and controls go away.
                scanRun?.Cancel();
                sourceMonitor.Dispose();
                refresh.Dispose(); active?.Cancel(); capture.Invalidate();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Renders the tree as indented text: a last child gets "└── " and its descendants indent
        /// with spaces; other children get "├── " and a "│" rail.
        /// </summary>
        static string FormatTree(TreeView tree)
        {
            var text = new StringBuilder();
            void AppendChildren(TreeNode parent, string indent)
            {
                foreach (TreeNode node in parent.Nodes)
                {
                    bool last = node.NextNode is null;
                    text.AppendLine().Append(indent).Append(last ? "└── " : "├── ").Append(node.Text);
                    AppendChildren(node, indent + (last ? "    " : "│   "));
                }
            }
            foreach (TreeNode root in tree.Nodes)
            {
                if (text.Length > 0) text.AppendLine();
                text.Append(root.Text);
                AppendChildren(root, "");
            }
            return text.ToString();
        }

        void CopyScanTree()
        {
            if (!CheckSource() || !scanMap.Visible || scanMap.Nodes.Count == 0) return;
            try
            {
                // Clipboard access throws ExternalException while another process holds the
                // clipboard.
                Clipboard.SetText(FormatTree(scanMap), TextDataFormat.UnicodeText);
                latest.Text = "コピーしました / Tree copied";
            }
            catch (ExternalException) { latest.Text = "コピーできません。再試行してください / Clipboard busy. Try again."; }
        }

        /// <summary>
        /// Toggles a scan of the selected operator's carriers: three captures per carrier, with
        /// detected cells added to scanMap.
        /// </summary>
        async void Scan(ComboBox operators, Control buttons)
        {
            if (scanRun is not null) { scanRun.Cancel(); return; }
            if (!CheckSource()) return;
            // A scan needs the capture to itself, so it refuses to start while Read is running or
            // Auto refresh is on.
            if (active is not null || live.Checked)
            {
                latest.Text = "自動更新を止め、取得完了後にスキャン / Pause refresh and wait for decode.";
                return;
            }
            if (!host.IsPlaying || !host.SourceIsTunable || host.CenterFrequencyIsLocked)
            {
                latest.Text = "受信を開始し、周波数ロックを解除 / Start reception and unlock tuning.";
                return;
            }
            scanRun = new CancellationTokenSource();
            // The local copy lets the outer finally dispose this run's token source after scanRun
            // has been reset to null.
            var run = scanRun;
            try
            {
                var selected = networks[operators.SelectedIndex];
                buttons.Enabled = operators.Enabled = live.Enabled = read.Enabled = false;
                scanButton.Text = "スキャン停止 / Stop scan";
                scanMap.Nodes.Clear();
                var root = scanMap.Nodes.Add("日本 LTE 受信マップ / Japan LTE reception map");
                var provider = root.Nodes.Add("プリセット / Preset · " + selected.Name);
                scanMap.Visible = true; report.Visible = false;
                try
                {
                    foreach (var kHz in selected.Kilohertz)
                    {
                        run.Token.ThrowIfCancellationRequested();
                        if (!CheckSource() || !host.IsPlaying ||
                            host.CenterFrequencyIsLocked || !host.SourceIsTunable)
                            throw new OperationCanceledException();
                        long hz = kHz * 1000L;
                        string label = $"{kHz / 1000.0:F3} MHz";
                        latest.Text = "スキャン中 / Scanning · " + label;
                        var carrier = provider.Nodes.Add(label);
                        root.Expand(); provider.Expand(); carrier.EnsureVisible();
                        // Invalidate, retune, then wait 350 ms so the first capture comes from the
                        // new frequency.
                        capture.Invalidate(); host.ResetFrequency(hz, hz);
                        await Task.Delay(350, run.Token);
                        for (int attempt = 0; attempt < 3; attempt++)
                        {
                            // Each attempt checks that nothing else has retuned the receiver; any
                            // change ends the scan as stopped.
                            if (!CheckSource() || !host.IsPlaying || host.CenterFrequency != hz)
                                throw new OperationCanceledException();
                            var rate = capture.SampleRate;
                            if (rate <= 0) rate = host.InputSampleRate;
                            if (rate < 600_000 || rate > 61_440_000)
                                throw new InvalidOperationException("非対応の受信レート / Unsupported sample rate");
                            var generation = Volatile.Read(ref capture.Generation);
                            // Each attempt gets its own 90 second limit, linked to the scan token
                            // so Stop still cancels it.
                            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(run.Token);
                            deadline.CancelAfter(TimeSpan.FromSeconds(90));
                            var samples = await capture.Begin(rate).WaitAsync(TimeSpan.FromSeconds(5), deadline.Token);
                            if (!CheckSource() || host.CenterFrequency != hz || generation != Volatile.Read(ref capture.Generation))
                                throw new OperationCanceledException();
                            var captured = DateTime.Now;
                            var output = await Decode(samples, rate, deadline.Token);
                            run.Token.ThrowIfCancellationRequested();
                            if (!CheckSource() || host.CenterFrequency != hz || generation != Volatile.Read(ref capture.Generation))
                                throw new OperationCanceledException();
                            RecordCells(carrier, output, attempt + 1, captured, rate);
                        }
                        // A carrier with no cell after all three attempts gets an explicit no-sync
                        // node.
                        if (carrier.Nodes.Count == 0) carrier.Nodes.Add("同期未確認 / No sync detected");
                        carrier.Expand();
                    }
                    latest.Text = "スキャン完了 / Scan complete";
                }
                catch (Exception failure)
                {
                    // No message is written once the source has become unsupported, because
                    // CheckSource has already set its own text.
                    if (!IsDisposed && !Disposing && available == true)
                        latest.Text = failure is OperationCanceledException
                            ? "スキャン停止 / Scan stopped"
                            : "スキャン中断 / Scan interrupted · " + failure.Message;
                }
                finally
                {
                    // Releases the capture and clears scanRun before the controls are re-enabled,
                    // so a new Read or scan can start.
                    capture.Finish(); scanRun = null;
                    if (!IsDisposed && !Disposing)
                    {
                        scanButton.Text = ScanTitle;
                        buttons.Enabled = operators.Enabled = true;
                        read.Enabled = live.Enabled = CheckSource();
                    }
                }
            }
            finally { run.Dispose(); }
        }

        /// <summary>
        /// Adds or updates one node per PCI for each cell section in the decoder output, with a
        /// snapshot node per attempt beneath it.
        /// </summary>
        static void RecordCells(TreeNode carrier, string raw, int attempt, DateTime captured, double rate)
        {
            foreach (var section in raw.Split("Additional cell on this frequency", StringSplitOptions.None))
            {
                var match = Regex.Match(section, @"(?m)^(?:MIB  )?PCI (\d+)\b");
                if (!match.Success) continue;
                string pci = match.Groups[1].Value;
                // Nodes are keyed by the PCI text, so later attempts update the same cell node
                // instead of adding a duplicate.
                var cell = carrier.Nodes[pci] ?? carrier.Nodes.Add(pci, "");
                var history = cell.Tag as CellHistory ?? new CellHistory();
                cell.Tag = history;
                // The streak grows only across adjacent attempts: seen in attempts 1 and 2 gives
                // 2, while seen in 1 and then 3 resets to 1.
                history.Streak = history.Attempt == attempt - 1 ? history.Streak + 1 : 1;
                history.Attempt = attempt;
                // Takes the bandwidth from a "DL bandwidth:" line or from an indented value; once
                // found it is kept for later attempts without one.
                var band = Regex.Match(section, @"(?:DL bandwidth: |   )(\d+(?:\.\d+)?) MHz");
                if (band.Success) history.Bandwidth = band.Groups[1].Value;
                cell.ForeColor = Color.ForestGreen;
                cell.Text = $"物理セルID / PCI {pci} · 最終受信 / Last seen {captured:HH:mm:ss}";
                // Child 0 is the status line; snapshot nodes follow it.
                if (cell.Nodes.Count == 0) cell.Nodes.Add("");
                cell.Nodes[0].Text = history.Bandwidth is null
                    ? "同期検出 / Sync detected"
                    : $"基本情報確認 / MIB confirmed · {history.Bandwidth} MHz";
                var snapshot = cell.Nodes.Add($"受信 {attempt}/3 / Snapshot {attempt}/3 · {captured:HH:mm:ss.fff}");
                snapshot.Nodes.Add($"受信レート / Sample rate · {rate:N0} S/s");
                snapshot.Nodes.Add($"取得時間 / Capture duration · 120 ms");
                snapshot.Nodes.Add($"連続検出 / Consecutive detections · {history.Streak}");
                foreach (var field in ResultDisplay.Bilingual(section.Trim())
                    .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries))
                    snapshot.Nodes.Add(field);
                // A count of two means this was the cell's first snapshot, so only new cells are
                // expanded automatically.
                if (cell.Nodes.Count == 2) { cell.Expand(); snapshot.Expand(); } carrier.Expand();
            }
        }
        /// <summary>
        /// Per-cell scan state kept in the node Tag: the last attempt that saw the cell, the
        /// current streak of adjacent attempts, and the last bandwidth found.
        /// </summary>
        sealed class CellHistory
        {
            internal int Attempt, Streak;
            internal string? Bandwidth;
        }
    }
}
