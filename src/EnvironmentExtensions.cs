namespace SDRSharp.LorraNo;

/// <summary>Environment.TickCount64, which .NET Framework lacks: milliseconds of the system timer.</summary>
internal static class EnvironmentExtensions
{
    extension(System.Environment)
    {
        internal static long TickCount64 =>
            System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
    }
}
