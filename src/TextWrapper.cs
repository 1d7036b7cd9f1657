/// <summary>
/// WrapLines lazily joins space-separated words into lines bounded by chunkSize. FormatDate builds
/// a string from two formats of one date under a fixed culture.
/// </summary>
internal static class TextWrapper {
    private static readonly System.Globalization.CultureInfo DateCulture = new(StringTable.Get(40242));
    public static System.Collections.Generic.IEnumerable<string> WrapLines(string text, int chunkSize) {
        var j = text.Split(' ');
        var del = true;
        System.Text.StringBuilder ret = new();
        int i = 0;
        for (; i < j.Length; ++i) {
            // A break happens when the separator plus the next word would push past chunkSize. The
            // first word never breaks, so an over-long word is yielded whole. Continuation lines
            // begin with the separator.
            if (i > 0 && ret.Length + StringTable.Get(40248).Length + j[i].Length > chunkSize) {
                yield return ret.ToString();
                ret.Clear();
                ret.Append(StringTable.Get(40248));
                del = true;
            }
            if (!del) {
                ret.Append(StringTable.Get(40248));
            }
            ret.Append(j[i]);
            del = false;
        }
        // Empty text splits to one empty word and yields nothing.
        if (ret.Length > 0) {
            yield return ret.ToString();
        }
    }
    public static string FormatDate(System.DateTimeOffset dt) {
        return dt.ToString(StringTable.Get(40661), DateCulture) + dt.ToString(StringTable.Get(40239), DateCulture).Replace(StringTable.Get(40240), "");
    }
}
