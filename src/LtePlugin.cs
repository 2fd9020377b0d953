/*
 * Captures a fixed-length block of raw I/Q samples from the SDR host and hands it to a caller as a
 * byte array through a task. Capture is registered as a raw I/Q stream hook. Begin allocates a
 * buffer for 0.12 seconds at the given rate and returns a task, and Process fills the buffer until
 * it is full, then completes that task. A change of rate, centre frequency, source or radio
 * start/stop cancels a pending capture through Invalidate. LtePlugin adds the hook and property
 * listener in Initialize and removes them in Close.
 */
using System;
using System.Windows.Forms;
using SDRSharp.Common;
using SDRSharp.Radio;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SDRSharp.LorraNo
{
    internal sealed class Capture : IIQProcessor
    {
        private readonly object gate = new object();
        private byte[] data;
        private int position;
        private double rate;
        private TaskCompletionSource<byte[]>
            completion;
        /// <summary>
        /// Incremented by every Invalidate but not by Finish, so a changed value shows that the
        /// capture context changed since it was read.
        /// </summary>
        internal int Generation;
        public bool Enabled
        {
            get { lock (gate) return data != null; }
            // Setting true does nothing; only Begin starts a capture.
            set { if (!value) Invalidate(); }
        }
        public double SampleRate
        {
            get { lock (gate) return rate; }
            set
            {
                lock (gate)
                    if (rate != value)
                    {
                        rate = value;
                        Invalidate();
                    }
            }
        }
        internal void Invalidate()
        {
            lock (gate)
            {
                System.Threading
                    .Interlocked.Increment(
                        ref Generation);
                data = null;
                completion?.TrySetCanceled();
            }
        }
        internal void Finish()
        {
            lock (gate)
            {
                data = null;
                completion?.TrySetCanceled();
            }
        }
        internal Task<byte[]> Begin(double sampleRate)
        {
            lock (gate)
            {
                // A rate of 0 means the host has not reported one yet, so no mismatch check is
                // made.
                if (rate > 0 && rate != sampleRate)
                    throw
                        new InvalidOperationException(
                            "I/Q rate changed. Retry.");
                // Each Complex is copied as 8 bytes; at 2,048,000 samples/s, 0.12 s gives 245,760
                // samples and 1,966,080 bytes, and checked throws OverflowException if the size
                // exceeds int.
                data = new byte[checked(8 * (int)Math.Round(
                    sampleRate * .12,
                    MidpointRounding.AwayFromZero))];
                position = 0;
                // Continuations run asynchronously, so awaiting code does not run inside Process
                // on its thread while gate is held.
                completion =
                    new TaskCompletionSource<byte[]>(
                        TaskCreationOptions
                            .RunContinuationsAsynchronously);
                return completion.Task;
            }
        }
        public unsafe void Process(
            Complex* samples,
            int length)
        {
            lock (gate)
            {
                if (data == null || length <= 0)
                    return;
                // Clamped to the remaining space; samples beyond the end of the buffer in the last
                // call are dropped.
                int n = (int)Math.Min(
                    8L * length,
                    data.Length - position);
                fixed (byte* d = &data[position])
                    Buffer.MemoryCopy(
                        samples,
                        d,
                        n,
                        n);
                position += n;
                if (position != data.Length)
                    return;
                // data is cleared before completing, so later Process calls return early and the
                // finished array is not written again.
                byte[] complete = data;
                data = null;
                completion.TrySetResult(complete);
            }
        }
    }

    public sealed class LtePlugin :
        ISharpPlugin,
        ICanLazyLoadGui,
        IExtendedNameProvider
    {
        private readonly Capture hook = new Capture();
        private ISharpControl host;
        private PanelView panel;
        public string DisplayName =>
            "LORRANO 基地局情報";
        public string MenuItemName => DisplayName;
        public string Category => "デコーダー";
        public UserControl Gui
        {
            get
            {
                LoadGui();
                return panel;
            }
        }
        public void LoadGui()
        {
            panel ??= new PanelView(host, hook);
        }
        public void Initialize(ISharpControl control)
        {
            host = control;
            host.RegisterStreamHook(
                hook,
                ProcessorType.RawIQ);
            host.PropertyChanged += Changed;
        }
        private void Changed(
            object sender,
            PropertyChangedEventArgs e)
        {
            // These changes make samples already buffered no longer match the current tuning or
            // source.
            if (
                e.PropertyName == "CenterFrequency" ||
                e.PropertyName == "SourceName" ||
                e.PropertyName == "StopRadio" ||
                e.PropertyName == "StartRadio")
            {
                hook.Invalidate();
            }
        }
        public void Close()
        {
            host.PropertyChanged -= Changed;
            panel?.Dispose();
            // The pending task is cancelled before the hook stops receiving samples, so it cannot
            // be left waiting forever.
            hook.Invalidate();
            host.UnregisterStreamHook(hook);
        }
    }
}
