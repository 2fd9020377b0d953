// Stand-in for the AOR IQ receiver's SDR# front end (assembly SDRSharp.AOR). There is no device: it plays
// back a folder of recordings, one file `<Hz>.cf32` of little-endian float32 I,Q pairs per center
// frequency, in a loop. Tuned to a frequency without a file, it delivers silence.
using System;
using System.IO;
using SDRSharp.Radio;

namespace SDRSharp.FrontEnds.AOR
{
    public sealed class AORIO
    {
        readonly string folder;
        readonly object gate = new object();
        float[] recording = new float[0];
        int position;

        public AORIO(string recordings)
        {
            folder = recordings;
        }

        public void Tune(long hz)
        {
            var file = Path.Combine(folder, hz + ".cf32");
            var bytes = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
            var samples = new float[bytes.Length / 8 * 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 4);
            lock (gate)
            {
                recording = samples;
                position = 0;
            }
        }

        public void Read(Complex[] block)
        {
            lock (gate)
                for (int i = 0; i < block.Length; i++)
                {
                    block[i] = default;
                    if (recording.Length == 0)
                        continue;
                    block[i].Real = recording[position];
                    block[i].Imag = recording[position + 1];
                    position = (position + 2) % recording.Length;
                }
        }
    }
}
