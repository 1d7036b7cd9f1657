/// <summary>
/// Parses fragments of mail command text and reports results through a bool plus an out parameter.
/// TryParseBodyType looks for a marker string and reads a body type from the words after it.
/// TryParseAddress takes the text after the first colon and strips angle brackets around the
/// address. The two methods share no state.
/// </summary>
internal static class MailParser {
    public enum BodyType {
        None = 0,
        SevenBit,
        EightBitMime,
        BinaryMime
    }
    private static class MailKeywords {
        public const string BodyKeyword = "body=";
        public const string SizeKeyword = "size=";
        public const string SevenBit = "7bit";
        public const string EightBitMime = "8bitmime";
        public const string BinaryMime = "binarymime";
    }
    public static bool TryParseBodyType(string ehlo, out BodyType body) {
        // The marker is matched ignoring case. Without it the method returns false and body is
        // None. A null ehlo throws NullReferenceException.
        switch (ehlo.IndexOf(StringTable.Get(40280), System.StringComparison.InvariantCultureIgnoreCase)) {
            case -1:
                body = BodyType.None;
                return false;
            case var markerIndex:
                body = BodyType.None;
                // The remainder starts one character after the position where the marker begins.
                // It is lowercased and split on spaces, with empty items dropped.
                var items = ehlo[(markerIndex + 1)..].Trim().ToLowerInvariant().Split(' ', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
                for (var i = 0; i < items.Length; ++i) {
                    var item = items[i];
                    // Every item with this prefix overwrites body, so the last one wins. An
                    // unrecognized value sets None.
                    if (item.StartsWith(StringTable.Get(40282))) {
                        body = item[StringTable.Get(40282).Length..] switch {
                            var v when v == StringTable.Get(40352) => BodyType.SevenBit,
                            var v when v == StringTable.Get(40359) => BodyType.EightBitMime,
                            var v when v == StringTable.Get(40366) => BodyType.BinaryMime,
                            _ => BodyType.None,
                        };
                    }
                }
                // True means only that the marker was present; body may still be None.
                return true;
        }
    }
    public static bool TryParseAddress(string mailAddress, out string email) {
        // Only the first colon counts.
        switch (mailAddress.IndexOf(':')) {
            case -1: {
                email = null;
                return false;
            }
            case int i: {
                var address = mailAddress[(i + 1)..].Trim();
                if (address.Length > 0 && address[0] == '<') {
                    var index = address.IndexOf('>');
                    if (index != -1) {
                        email = address.Substring(1, index - 1).Trim();
                        return true;
                    }
                }
                // An empty remainder, as in "TO:", still returns true with an empty string.
                email = address;
                return true;
            }
        }
    }
}
