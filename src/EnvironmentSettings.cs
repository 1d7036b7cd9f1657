using PlatformShared;

internal sealed class EnvironmentSettings : DeviceInfo
{
    public EnvironmentType Type { get; private set; }

    /// <summary>
    /// The name is derived from Type on every read, never stored.
    /// </summary>
    public string EnvironmentName => EnvironmentDetector.GetEnvironmentName(Type);

    public EnvironmentSettings(EnvironmentType type)
    {
        Type = type;
    }
}
