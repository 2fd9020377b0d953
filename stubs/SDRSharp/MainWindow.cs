// Stand-in for the SDR# host program, its part and no more: a window with a source list (the AOR IQ
// receiver and one other), Start/Stop, a center frequency box in Hz, a lock-frequency check box and the
// plug-in's panel. While started it feeds the registered RawIQ hooks from the chosen source at real-time
// pace. Usage: SDRSharp.exe RECORDINGS [RATE], RATE in S/s, 1920000 by default.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using SDRSharp.Common;
using SDRSharp.FrontEnds.AOR;
using SDRSharp.LorraNo;
using SDRSharp.Radio;

namespace SDRSharp
{
    /// <summary>A source that is not the AOR IQ receiver; it delivers silence.</summary>
    public sealed class OtherIO
    {
    }

    public sealed class MainWindow : Form, ISharpControl
    {
        public readonly ComboBox Sources = new() { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        public readonly Button StartButton = new() { Text = "Start", Dock = DockStyle.Top };
        public readonly NumericUpDown Frequency = new() { Dock = DockStyle.Top, Maximum = 6_000_000_000 };
        public readonly CheckBox Locked = new() { Text = "Lock frequency", Dock = DockStyle.Top };
        public readonly List<IIQProcessor> Hooks = new();
        public readonly LtePlugin Plugin = new();
        readonly AORIO receiver;
        Thread feeder;
        volatile bool playing, silent;

        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: SDRSharp.exe RECORDINGS [RATE]");
                return;
            }
            Application.EnableVisualStyles();
            Application.Run(new MainWindow(args[0],
                args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 1_920_000));
        }

        public MainWindow(string recordings, double rate)
        {
            receiver = new AORIO(recordings);
            InputSampleRate = rate;
            Text = "SDR#";
            Width = 620;
            Height = 560;
            var side = new Panel { Dock = DockStyle.Left, Width = 240 };
            side.Controls.AddRange(new Control[] { Locked, Frequency, StartButton, Sources });
            Sources.Items.AddRange(new object[] { "AOR IQ receiver", "Other receiver" });
            Sources.SelectedIndex = 0;
            Sources.SelectedIndexChanged += (_, _) =>
            {
                silent = Sources.SelectedIndex != 0;
                Changed("SourceName");
            };
            StartButton.Click += (_, _) =>
            {
                if (playing)
                    Stop();
                else
                    Play();
            };
            Frequency.ValueChanged += (_, _) =>
            {
                receiver.Tune(CenterFrequency);
                Changed("CenterFrequency");
            };
            Plugin.Initialize(this);
            Plugin.Gui.Dock = DockStyle.Fill;
            Controls.Add(Plugin.Gui);
            Controls.Add(side);
            FormClosed += (_, _) =>
            {
                Stop();
                Plugin.Close();
            };
        }

        public Type SourceType => Sources.SelectedIndex == 0 ? typeof(AORIO) : typeof(OtherIO);
        /// <summary>
        /// Always true in this stub, whatever source is chosen, whereas SDR# reports whether the
        /// current source can be tuned.
        /// </summary>
        public bool SourceIsTunable => true;
        public bool CenterFrequencyIsLocked => Locked.Checked;
        public long CenterFrequency => (long)Frequency.Value;
        public double InputSampleRate { get; }
        public bool IsPlaying => playing;
        public event PropertyChangedEventHandler PropertyChanged;

        void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// This stub ignores the frequency argument and sets only the center frequency box, whereas
        /// SDR# also sets the tuned frequency from it.
        /// </summary>
        public void ResetFrequency(long frequency, long centerFrequency) => Frequency.Value = centerFrequency;

        /// <summary>
        /// This stub ignores the processor type, so Feed gives every hook the same raw blocks,
        /// whereas SDR# feeds each hook the stream of its registered type.
        /// </summary>
        public void RegisterStreamHook(IIQProcessor hook, ProcessorType type)
        {
            lock (Hooks)
                Hooks.Add(hook);
        }

        public void UnregisterStreamHook(IIQProcessor hook)
        {
            lock (Hooks)
                Hooks.Remove(hook);
        }

        void Play()
        {
            playing = true;
            StartButton.Text = "Stop";
            feeder = new Thread(Feed) { IsBackground = true };
            feeder.Start();
            Changed("StartRadio");
        }

        void Stop()
        {
            if (!playing)
                return;
            playing = false;
            feeder.Join();
            StartButton.Text = "Start";
            Changed("StopRadio");
        }

        unsafe void Feed()
        {
            var block = new Complex[(int)(InputSampleRate / 100)];
            var clock = Stopwatch.StartNew();
            for (long sent = 0; playing; sent += block.Length)
            {
                if (silent)
                    Array.Clear(block, 0, block.Length);
                else
                    receiver.Read(block);
                lock (Hooks)
                    foreach (var hook in Hooks)
                    {
                        hook.SampleRate = InputSampleRate;
                        if (hook.Enabled)
                            fixed (Complex* samples = block)
                                hook.Process(samples, block.Length);
                    }
                var ahead = sent * 1000 / InputSampleRate - clock.ElapsedMilliseconds;
                if (ahead > 0)
                    Thread.Sleep((int)ahead);
            }
        }
    }
}
