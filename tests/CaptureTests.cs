/*
 * Unit tests for Capture, which Begin arms to collect the samples passed to Process and which
 * hands them back as a byte-array task. Feed pins each managed array so the tests can call the
 * pointer-based Process.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SDRSharp.LorraNo;
using SDRSharp.Radio;
using Xunit;

public class CaptureTests
{
    static unsafe void Feed(Capture capture, Complex[] samples)
    {
        fixed (Complex* start = samples)
            capture.Process(start, samples.Length);
    }

    [Fact]
    public async Task RecordingCompletesWithTheSamplesInOrder()
    {
        var capture = new Capture { SampleRate = 1000 };
        var recording = capture.Begin(1000);
        Assert.True(capture.Enabled);
        var samples = Enumerable.Range(0, 200).Select(i => new Complex { Real = i, Imag = -i }).ToArray();
        // Seventy samples must not finish the recording; the rest finishes it within Process,
        // because Status is checked without awaiting.
        Feed(capture, samples.Take(70).ToArray());
        Assert.False(recording.IsCompleted);
        Feed(capture, samples.Skip(70).ToArray());
        Assert.Equal(TaskStatus.RanToCompletion, recording.Status);
        var bytes = await recording;
        // Only 120 of the 200 samples are returned, each as 8 bytes: real then imaginary, as
        // single floats.
        Assert.Equal(8 * 120, bytes.Length);
        for (int i = 0; i < 120; i++)
            Assert.Equal((float)i, BitConverter.ToSingle(bytes, 8 * i));
        Assert.Equal(-119f, BitConverter.ToSingle(bytes, 8 * 119 + 4));
        Assert.False(capture.Enabled);
    }

    [Fact]
    public void InvalidateAndRateChangeCancelAndMismatchThrows()
    {
        var capture = new Capture { SampleRate = 1000 };
        var first = capture.Begin(1000);
        capture.Invalidate();
        Assert.True(first.IsCanceled);
        var second = capture.Begin(1000);
        capture.SampleRate = 2000;
        Assert.True(second.IsCanceled);
        // The rate is now 2000 while Begin still asks for 1000, so Begin throws.
        Assert.IsType<InvalidOperationException>(Record.Exception(() => (object)capture.Begin(1000)));
    }
}
