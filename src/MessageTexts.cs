/// <summary>
/// Supplies four fixed display strings along with the paths of the settings, config and users files
/// and of the log and data directories. Paths are rebuilt on every read; only the settings file
/// lies under the application base directory, while the rest lie under
/// ServerDefaults.ServiceDirectory.
/// </summary>
internal sealed class MessageTexts : AppPathsBase
{
    public string TitleText => "Title";

    public string SubtitleText => "Subtitle";

    public string ActionText => "Action";

    public string NoteText => "Note";

    public string SettingsPath => System.IO.Path.Combine(System.AppContext.BaseDirectory, "appsettings.json");

    public string ConfigPath => System.IO.Path.Combine(ServerDefaults.ServiceDirectory, "config.json");

    public string UsersPath => System.IO.Path.Combine(ServerDefaults.ServiceDirectory, "users.json");

    public string LogDirectory => System.IO.Path.Combine(ServerDefaults.ServiceDirectory, "logs");

    public string DataDirectory => System.IO.Path.Combine(ServerDefaults.ServiceDirectory, "data");

    public MessageTexts()
    {
    }
}
