// Stand-in for SDR#'s SDRSharp.Radio assembly: only the members the plug-in uses.
namespace SDRSharp.Radio
{
    /// <summary>One I/Q sample: two floats, 8 bytes.</summary>
    public struct Complex
    {
        public float Real, Imag;
    }

    public enum ProcessorType
    {
        RawIQ
    }

    public interface IIQProcessor
    {
        bool Enabled { get; set; }
        double SampleRate { get; set; }
        unsafe void Process(Complex* buffer, int length);
    }
}
