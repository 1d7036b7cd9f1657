internal sealed class MessageTexts : AppPathsBase
{
    /// <summary>
    /// Each text is a fixed literal returned on every read.
    /// </summary>
    public string TitleText => "Title";

    public string SubtitleText => "Subtitle";

    public string ActionText => "Action";

    public string NoteText => "Note";

    public MessageTexts()
    {
    }
}
