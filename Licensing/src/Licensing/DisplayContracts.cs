namespace Licensing
{
    /// <summary>
    /// Member order sets the underlying values, so reordering changes any cast or stored ints.
    /// </summary>
    internal enum DisplayOption { Primary, PrimaryAlt, Secondary, SecondaryAlt, Tertiary, TertiaryAlt, Quaternary, QuaternaryAlt, Quinary }
    internal enum DisplayState { Idle, Active, Failed }
    /// <summary>
    /// An unset status defaults to None, the zero member, so keep None first.
    /// </summary>
    internal enum DisplayStatus { None, Pending, Succeeded, Retry, Abandoned }
    internal interface IDisplayReader
    {
        CaptureResult ReadState();
        void WriteState(DisplayStatus status, int value);
    }
    internal interface IDisplayChanger
    {
        ChangeOutcome Probe();
        void SelectMode(int mode);
        void ApplyMode(int mode);
    }
    internal interface IReadbackReporter
    {
        string LastReadbackDiagnostic { get; }
    }
    internal interface IDisplayQuery
    {
        DeviceSettings Query();
        void Configure(DisplayOption option, int value);
    }
}
