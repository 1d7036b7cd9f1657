using PlatformShared;

internal sealed class EnvironmentSettings : DeviceInfo
{
    public EnvironmentType Type { get; private set; }

    /// <summary>
    /// The name is derived from Type on every read, never stored.
    /// </summary>
    public string EnvironmentName => EnvironmentDetector.GetEnvironmentName(Type);

    /// <summary>
    /// The path under which the admin API serves its report files.
    /// </summary>
    public string BasePath => "/MSG_Gateway/report";

    public EnvironmentSettings(EnvironmentType type)
    {
        Type = type;
    }
}
