using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using SDRSharp;
using Xunit;

/// <summary>The plug-in's jobs as a user runs them: in the host stand-in, on recordings made here.</summary>
public sealed class HostTests : IDisposable
{
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    readonly List<MainWindow> windows = new();

    /// <summary>
    /// Installs a Windows Forms context on the test thread, so work posted through
    /// SynchronizationContext.Current on this thread is dispatched by the message pump that Until
    /// runs.
    /// </summary>
    public HostTests() => SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

    public void Dispose()
    {
        // Closing a window raises FormClosed, which stops its feeder thread and closes the plug-in
        // before the recordings are deleted.
        windows.ForEach(window => window.Close());
        Directory.Delete(folder, true);
    }

    /// <summary>Writes a looping 10 ms frame that holds the PSS and SSS of the PCI, with noise.</summary>
    void Record(long hz, int pci, double rate)
    {
        // One 10 ms frame is rate/100 samples, e.g. 19200 at 1.92 MS/s, and the recording repeats
        // it.
        var frame = new System.Numerics.Complex[(int)(rate / 100)];
        // Four signals go in: the PSS and SSS of subframe 0 and of subframe 5, the 153600 offset
        // being half a frame at 30.72 MS/s.
        foreach (var subframe5 in new[] { false, true })
            foreach (var secondary in new[] { false, true })
            {
                // Useful part of slot 0's or 10's last symbol (PSS) or the one before it (SSS), in samples.
                double start = ((subframe5 ? 153600 : 0) + (secondary ? 11120 : 13312)) * rate / 30.72e6;
                // The block starts 144 reference samples (scaled to the rate) before the useful
                // part, e.g. at 1.92 MS/s the PSS has start 13312/16 = 832 and first 832 - 9 =
                // 823.
                int first = (int)Math.Ceiling(start - 144 * rate / 30.72e6);
                // The PCI is split into group and sector, e.g. PCI 301 gives 100 and 1.
                var sequence = secondary ? CellSearch.Sss(pci / 3, pci % 3, subframe5) : CellSearch.Pss(pci % 3);
                // Offsets are relative to first: for the PSS at 1.92 MS/s, 832 - 823 = 9 and
                // (int)(832 + 128) - 823 = 137, rate/15000 being 128 samples; the result is copied
                // into the frame at first.
                CellSearch.Tone(sequence, rate, start - first, (int)(start + rate / 15000) - first).CopyTo(frame, first);
            }
        // Seeded with the PCI, so the same noise is written on every run.
        var noise = new Random(pci);
        var bytes = new byte[frame.Length * 8];
        for (int i = 0; i < frame.Length; i++)
        {
            // Adds uniform noise in [-0.5, 0.5) to each part and stores the samples as interleaved
            // single floats, 8 bytes each, real first.
            BitConverter.GetBytes((float)(frame[i].Real + noise.NextDouble() - .5)).CopyTo(bytes, 8 * i);
            BitConverter.GetBytes((float)(frame[i].Imaginary + noise.NextDouble() - .5)).CopyTo(bytes, 8 * i + 4);
        }
        // The file is named after the frequency in Hz.
        File.WriteAllBytes(Path.Combine(folder, hz + ".cf32"), bytes);
    }

    MainWindow Open(double rate = 1_920_000)
    {
        var window = new MainWindow(folder, rate);
        // Kept so Dispose closes every window a test opens, including the second one in the rate
        // test.
        windows.Add(window);
        window.Show();
        return window;
    }

    /// <summary>
    /// Fails with "timed out" once the limit passes, 60 s by default; DoEvents lets UI events,
    /// timers and posted work run on this thread between checks.
    /// </summary>
    static void Until(Func<bool> done, double seconds = 60)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Depth-first: returns the first control of type T whose Text starts with text, else searches
    /// its children, and gives null if none matches; the default "" matches any T.
    /// </summary>
    static T Find<T>(Control root, string text = "") where T : Control =>
        root.Controls.Cast<Control>()
            .Select(control => control is T found && found.Text.StartsWith(text) ? found : Find<T>(control, text))
            .FirstOrDefault(found => found != null);

    /// <summary>
    /// The panel's first text box holds the report, its first label the latest status.
    /// </summary>
    static string Report(MainWindow window) => Find<TextBox>(window.Plugin.Gui).Text;

    static string Latest(MainWindow window) => Find<Label>(window.Plugin.Gui).Text;

    [Fact]
    public void LoadRegistersTheHookShowsThePanelAndCloseDetaches()
    {
        var window = Open();
        // The hook comes from Plugin.Initialize, which the MainWindow constructor calls; Close
        // then runs Plugin.Close through FormClosed.
        Assert.Single(window.Hooks);
        Assert.Contains(window.Plugin.Gui, window.Controls.Cast<Control>());
        window.Close();
        Assert.Empty(window.Hooks);
    }

    [Fact]
    public void OtherSourceDisablesThePanelWithAWarningAndAorEnablesIt()
    {
        var window = Open();
        var decode = Find<Button>(window.Plugin.Gui, "基地局情報を取得");
        int dialogs = 0;
        // A Windows Forms timer keeps ticking inside a modal dialog's message loop, so it can
        // close and count the warning dialog that changing the source brings up.
        using var dismiss = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
        dismiss.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form != window).ToList())
            {
                dialogs++;
                dialog.Close();
            }
        };
        // Changing the source raises the SourceName change that the plug-in reacts to.
        window.Sources.SelectedIndex = 1;
        Until(() => dialogs > 0);
        Assert.False(decode.Enabled || Find<GroupBox>(window.Plugin.Gui).Enabled || Find<CheckBox>(window.Plugin.Gui).Enabled);
        Assert.StartsWith("Plugin only compatible with AOR IQ receivers.", Report(window));
        window.Sources.SelectedIndex = 0;
        Until(() => decode.Enabled);
        Assert.Equal("LTE 下り周波数に合わせてください / Tune to an LTE downlink.", Report(window));
    }

    [Fact]
    public void PresetRetunesTheHostUnlessTheFrequencyIsLocked()
    {
        var window = Open();
        var preset = Find<Button>(window.Plugin.Gui, "楽天モバイル / Rakuten  771.5 MHz");
        preset.PerformClick();
        Assert.Equal(771_500_000, window.CenterFrequency);
        Assert.Equal(preset.Text, Report(window));
        // With the lock set, CenterFrequencyIsLocked is true, so the second preset must leave
        // 771.5 MHz in place.
        window.Locked.Checked = true;
        Find<Button>(window.Plugin.Gui, "楽天モバイル / Rakuten  1835.0 MHz").PerformClick();
        Assert.Equal(771_500_000, window.CenterFrequency);
        Assert.Equal("中心周波数を変更できません / Source is fixed or center frequency is locked.", Report(window));
    }

    [Fact]
    public void DecodeShowsTheRecordedCell()
    {
        // The host's feeder reads from this recording once the window is tuned to 771.5 MHz and
        // started.
        Record(771_500_000, 301, 1_920_000);
        var window = Open();
        window.Frequency.Value = 771_500_000;
        window.StartButton.PerformClick();
        Find<Button>(window.Plugin.Gui, "基地局情報を取得").PerformClick();
        Until(() => Latest(window).StartsWith("最新 / Latest"));
        Assert.EndsWith("検出 / Detected", Latest(window));
        Assert.Contains("物理セルID / PCI 301" + Environment.NewLine + "一致した10 msフレーム / Matching 10 ms frames: 12", Report(window));
    }

    [Fact]
    public void DecodeReportsStoppedReceptionAndUnsupportedRate()
    {
        var window = Open();
        Find<Button>(window.Plugin.Gui, "基地局情報を取得").PerformClick();
        // The first window was never started, so decoding must refuse before reading any samples.
        Assert.Equal("受信を開始してください / Start SDR# reception.", Report(window));
        // 500000 S/s lies below the 0.6 MS/s the plug-in accepts.
        window = Open(500_000);
        window.StartButton.PerformClick();
        Find<Button>(window.Plugin.Gui, "基地局情報を取得").PerformClick();
        Assert.Equal("対応 I/Q レート 0.600–61.44 MS/s", Report(window));
    }

    [Fact]
    public void AutoRefreshCountsConsecutiveNarrowbandSnapshotsUntilPaused()
    {
        // Recorded at 960 kS/s, the rate that brings up the narrowband sync line checked below.
        Record(771_500_000, 301, 960_000);
        var window = Open(960_000);
        window.Frequency.Value = 771_500_000;
        window.StartButton.PerformClick();
        var live = Find<CheckBox>(window.Plugin.Gui, "自動更新 / Auto refresh");
        live.Checked = true;
        Until(() => Report(window).Contains("連続一致 / Consecutive snapshots: 1"));
        // The report's third line, index 2, names the sync mode.
        Assert.StartsWith("狭帯域 LTE 同期 / Narrowband sync", Report(window).Split('\n')[2]);
        // Waits up to 15 s for the count of consecutive matching snapshots to pass 1.
        Until(() => Regex.Match(Report(window), @"Consecutive snapshots: (\d+)") is { Success: true } count &&
            int.Parse(count.Groups[1].Value) > 1, 15);
        live.Checked = false;
        Assert.Equal("停止中 / Paused", Latest(window));
    }

    /// <summary>Scans Rakuten's three carriers, of which only the first has a recording.</summary>
    MainWindow Scan()
    {
        Record(771_500_000, 301, 1_920_000);
        var window = Open();
        window.StartButton.PerformClick();
        var scan = Find<Button>(window.Plugin.Gui, "事業者をスキャン");
        // The second click stops the scan and the third restarts it, so stopping and resuming are
        // both exercised.
        scan.PerformClick();
        scan.PerformClick();
        Until(() => Latest(window) == "スキャン停止 / Scan stopped");
        scan.PerformClick();
        Until(() => Latest(window) == "スキャン完了 / Scan complete");
        return window;
    }

    [Fact]
    public void ScanMapsTheOperatorsCarriers()
    {
        var provider = Find<TreeView>(Scan().Plugin.Gui).Nodes[0].Nodes[0];
        Assert.Equal("プリセット / Preset · 楽天モバイル / Rakuten", provider.Text);
        var cell = provider.Nodes[0].Nodes["301"];
        Assert.StartsWith("物理セルID / PCI 301 · 最終受信 / Last seen", cell.Text);
        Assert.Equal("同期検出 / Sync detected", cell.Nodes[0].Text);
        // Every child after the sync node is a snapshot, whose fourth character must count 1, 2, 3
        // in order.
        Assert.Equal(new[] { 1, 2, 3 }, cell.Nodes.Cast<TreeNode>().Skip(1).Select(snapshot => snapshot.Text[3] - '0'));
        // The third carrier has no recording, so its first child reports no sync.
        Assert.Equal("同期未確認 / No sync detected", provider.Nodes[2].Nodes[0].Text);
    }

    [Fact]
    public void CopyTreePutsTheMapOnTheClipboard()
    {
        var window = Scan();
        Find<Button>(window.Plugin.Gui, "ツリーをコピー").PerformClick();
        Assert.Equal("コピーしました / Tree copied", Latest(window));
        // The copied text draws the tree with box-drawing branches, one node per line.
        var lines = Clipboard.GetText().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        Assert.Equal("日本 LTE 受信マップ / Japan LTE reception map", lines[0]);
        Assert.Equal("└── プリセット / Preset · 楽天モバイル / Rakuten", lines[1]);
        Assert.Equal("    ├── 771.500 MHz", lines[2]);
        Assert.StartsWith("    │   └── 物理セルID / PCI 301", lines[3]);
        Assert.StartsWith("    │       ├── 同期検出 / Sync detected", lines[4]);
        // The last carrier closes the tree with └── and so indents its child with spaces and no │.
        Assert.Equal(new[] { "    └── 1842.500 MHz", "        └── 同期未確認 / No sync detected" }, lines.Skip(lines.Length - 2));
    }
}
