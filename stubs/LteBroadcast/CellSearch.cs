// Stand-in for the LTE broadcast decoder LteBroadcast.exe: LTE FDD cell search alone, by the primary and
// secondary synchronization signals of 3GPP TS 36.211 §6.11, in the I/Q it reads from standard input. It
// decodes no MIB, SIB1 or paging. Usage: LteBroadcast.exe RATE (S/s, invariant number); input: interleaved
// little-endian float32 I,Q until standard input ends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

public static class CellSearch
{
    /// <summary>Subcarrier spacing in Hz, and the rate 1/Ts that the standard's timing is counted in.</summary>
    const double Spacing = 15000, Basic = 30.72e6;

    static int Main(string[] args)
    {
        if (args.Length != 1 ||
            !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var rate) ||
            !(rate >= 600_000 && rate <= 61_440_000))
        {
            Console.Error.WriteLine("usage: LteBroadcast.exe RATE, with RATE from 600000 to 61440000 S/s; float32 I,Q on standard input");
            return 2;
        }
        var input = new MemoryStream();
        Console.OpenStandardInput().CopyTo(input);
        var samples = new float[input.Length / 8 * 2];
        Buffer.BlockCopy(input.GetBuffer(), 0, samples, 0, samples.Length * 4);
        Console.Write(Report(samples, rate));
        return 0;
    }

    /// <summary>The frequency index of sequence element n (0..61) around the unused DC subcarrier, or 0
    /// where that subcarrier does not fit in the rate.</summary>
    static int Carrier(int n, double rate)
    {
        int k = n < 31 ? n - 31 : n - 30;
        return Math.Abs(k) * Spacing + Spacing / 2 < rate / 2 ? k : 0;
    }

    /// <summary>The primary synchronization signal of N_ID_2, Zadoff-Chu root 25, 29 or 34.</summary>
    public static Complex[] Pss(int nid2)
    {
        int u = new[] { 25, 29, 34 }[nid2];
        return Enumerable.Range(0, 62).Select(n => Complex.FromPolarCoordinates(1,
            -Math.PI * u * (n < 31 ? n * (n + 1) : (n + 1) * (n + 2)) / 63)).ToArray();
    }

    /// <summary>The m-sequence x(i+5) = sum of x(i+tap) mod 2, from x(0..4) = 0,0,0,0,1, as 1 - 2x.</summary>
    static int[] Sequence(params int[] taps)
    {
        var x = new int[31];
        x[4] = 1;
        for (int i = 0; i < 26; i++)
            x[i + 5] = taps.Sum(tap => x[i + tap]) % 2;
        return x.Select(bit => 1 - 2 * bit).ToArray();
    }

    /// <summary>The m-sequences s̃, c̃ and z̃ that the secondary signal is built from.</summary>
    static readonly int[] s = Sequence(0, 2), c = Sequence(0, 3), z = Sequence(0, 1, 2, 4);

    /// <summary>The secondary synchronization signal of N_ID_1 and N_ID_2 in subframe 0 or 5.</summary>
    public static Complex[] Sss(int nid1, int nid2, bool subframe5)
    {
        int q1 = nid1 / 30, q = (nid1 + q1 * (q1 + 1) / 2) / 30, m = nid1 + q * (q + 1) / 2;
        int m0 = m % 31, m1 = (m0 + m / 31 + 1) % 31;
        int a = subframe5 ? m1 : m0, b = subframe5 ? m0 : m1;
        var d = new Complex[62];
        for (int n = 0; n < 31; n++)
        {
            d[2 * n] = s[(n + a) % 31] * c[(n + nid2) % 31];
            d[2 * n + 1] = s[(n + b) % 31] * c[(n + nid2 + 3) % 31] * z[(n + a % 8) % 31];
        }
        return d;
    }

    /// <summary>count samples of the OFDM symbol that carries d, its useful part starting at sample start;
    /// before start they form the cyclic prefix.</summary>
    public static Complex[] Tone(Complex[] d, double rate, double start, int count)
    {
        var tone = new Complex[count];
        for (int n = 0; n < 62; n++)
        {
            int k = Carrier(n, rate);
            if (k != 0)
                for (int i = 0; i < count; i++)
                    tone[i] += d[n] * Complex.FromPolarCoordinates(1, 2 * Math.PI * k * Spacing * (i - start) / rate);
        }
        return tone;
    }

    /// <summary>The 62 subcarriers of the symbol whose useful part starts at sample start (a fraction is
    /// taken into the phase).</summary>
    static Complex[] Carriers(Complex[] x, double start, int length, double rate)
    {
        var d = new Complex[62];
        int first = (int)Math.Round(start);
        for (int n = 0; n < 62; n++)
        {
            int k = Carrier(n, rate);
            if (k != 0)
                for (int i = 0; i < length; i++)
                    d[n] += x[first + i] * Complex.FromPolarCoordinates(1, -2 * Math.PI * k * Spacing * (first + i - start) / rate);
        }
        return d;
    }

    static Complex Correlate(Complex[] x, Complex[] replica, int at)
    {
        double re = 0, im = 0;
        for (int i = 0; i < replica.Length; i++)
        {
            Complex a = x[at + i], b = replica[i];
            re += a.Real * b.Real + a.Imaginary * b.Imaginary;
            im += a.Imaginary * b.Real - a.Real * b.Imaginary;
        }
        return new Complex(re, im);
    }

    /// <summary>The decoder's report on the cells found in interleaved I,Q samples at rate S/s.</summary>
    static string Report(float[] iq, double rate)
    {
        // High rates are decimated by an integer factor with a moving average, to 1.92 to 3.84 MS/s.
        int factor = rate >= 3_840_000 ? (int)(rate / 1_920_000) : 1, length = iq.Length / 2 / factor;
        rate /= factor;
        var x = new Complex[length];
        for (int j = 0; j < x.Length; j++)
        {
            for (int i = 2 * j * factor; i < 2 * (j + 1) * factor; i += 2)
                x[j] += new Complex(iq[i], iq[i + 1]);
            x[j] /= factor;
        }
        var energy = new double[length + 1];
        for (int j = 0; j < length; j++)
            energy[j + 1] = energy[j] + x[j].Magnitude * x[j].Magnitude;
        int symbol = (int)Math.Round(rate / Spacing);
        double threshold = 10.0 / symbol;
        // A hit is one synchronization signal: its cell, the start of its frame in ms, its strength and
        // the phase that the frequency offset turns from the secondary to the primary signal.
        var hits = new List<(int Pci, double Frame, double Strength, Complex Drift)>();
        for (int nid2 = 0; nid2 < 3; nid2++)
        {
            var pss = Pss(nid2);
            var replica = Tone(pss, rate, 0, symbol);
            double own = replica.Sum(p => p.Magnitude * p.Magnitude);
            var metric = new double[Math.Max(0, length - symbol + 1)];
            for (int t = 0; t < metric.Length; t++)
            {
                double window = energy[t + symbol] - energy[t];
                if (window > 0)
                    metric[t] = Math.Pow(Correlate(x, replica, t).Magnitude, 2) / (window * own);
            }
            var candidates = new List<(Complex[] Sequence, int Nid1, bool Subframe5)>();
            for (int nid1 = 0; nid1 < 168; nid1++)
                foreach (var subframe5 in new[] { false, true })
                    candidates.Add((Sss(nid1, nid2, subframe5), nid1, subframe5));
            for (int t = 0; t < metric.Length; t++)
            {
                // The secondary signal is the symbol before the primary one, 2192 Ts earlier.
                double sss = t - 2192 * rate / Basic;
                if (metric[t] < threshold || sss < 0)
                    continue;
                bool peak = true;
                for (int i = Math.Max(0, t - symbol); i < Math.Min(metric.Length, t + symbol + 1) && peak; i++)
                    peak = metric[i] < metric[t] || (metric[i] == metric[t] && i >= t);
                if (!peak)
                    continue;
                // The primary signal gives each subcarrier's channel, which equalizes the secondary one.
                var channel = Carriers(x, t, symbol, rate);
                var received = Carriers(x, sss, symbol, rate);
                var equalized = received.Select((y, n) => y * Complex.Conjugate(channel[n] * Complex.Conjugate(pss[n]))).ToArray();
                double total = equalized.Sum(z => z.Magnitude);
                var best = candidates
                    .Select(c => (c.Nid1, c.Subframe5, Sum: equalized.Zip(c.Sequence, (z, s) => z * s).Aggregate(Complex.Zero, (u, v) => u + v)))
                    .OrderByDescending(c => c.Sum.Magnitude).First();
                // The primary signal's useful part starts 13312 Ts into subframe 0 or 5.
                if (total > 0 && best.Sum.Magnitude >= .5 * total)
                    hits.Add((3 * best.Nid1 + nid2,
                        (t - 13312 * rate / Basic) / rate * 1000 - (best.Subframe5 ? 5 : 0), metric[t], Complex.Conjugate(best.Sum)));
            }
        }
        // Hits of one cell share its PCI and its frame boundary to within 1.5 samples.
        double tolerance = 1.5 / rate * 1000;
        var cells = new List<List<(int Pci, double Frame, double Strength, Complex Drift)>>();
        foreach (var hit in hits)
        {
            var cell = cells.FirstOrDefault(c => c[0].Pci == hit.Pci &&
                Math.Abs(Math.IEEERemainder(hit.Frame - c[0].Frame, 10)) <= tolerance);
            if (cell is null)
                cells.Add(cell = new());
            cell.Add(hit);
        }
        var report = new StringBuilder();
        foreach (var cell in cells.OrderByDescending(c => c.Sum(h => h.Strength)))
        {
            int frames = cell.Select(h => Math.Round((h.Frame - cell[0].Frame) / 10)).Distinct().Count();
            if (frames < 2)
                continue;
            if (report.Length > 0)
                report.Append("Additional cell on this frequency\n");
            var drift = cell.Aggregate(Complex.Zero, (sum, h) => sum + h.Drift);
            report.AppendFormat(CultureInfo.InvariantCulture,
                "PCI {0}\nMatching 10 ms frames: {1}\nFrequency offset: {2:0} Hz\n" +
                "Frame boundary: {3:0.000} ms into snapshot (mod 10 ms)\nMIB unconfirmed in this snapshot.\n",
                cell[0].Pci, frames, drift.Phase * Basic / (2 * Math.PI * 2192), (cell[0].Frame % 10 + 10) % 10);
        }
        return report.Length > 0 ? report.ToString() : "No repeatable LTE FDD synchronization in this snapshot.\n";
    }
}
