// Stand-in for SDR#'s SDRSharp.Common assembly: only the members the plug-in uses.
using System;
using System.ComponentModel;
using System.Windows.Forms;
using SDRSharp.Radio;

namespace SDRSharp.Common
{
    public interface ISharpPlugin
    {
        string DisplayName { get; }
        UserControl Gui { get; }
        void Initialize(ISharpControl control);
        void Close();
    }

    public interface ICanLazyLoadGui
    {
        void LoadGui();
    }

    public interface IExtendedNameProvider
    {
        string Category { get; }
        string MenuItemName { get; }
    }

    public interface ISharpControl : INotifyPropertyChanged
    {
        Type SourceType { get; }
        bool SourceIsTunable { get; }
        bool CenterFrequencyIsLocked { get; }
        long CenterFrequency { get; }
        double InputSampleRate { get; }
        bool IsPlaying { get; }
        void ResetFrequency(long frequency, long centerFrequency);
        void RegisterStreamHook(IIQProcessor hook, ProcessorType type);
        void UnregisterStreamHook(IIQProcessor hook);
    }
}
