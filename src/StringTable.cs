/// <summary>
/// Resolves integer ids to strings loaded once from a manifest resource of the executing assembly.
/// On first use, a nested singleton builds the resource name with Decode, wraps the stream through
/// ResourceStreams, and stores each BinaryReader string under a key derived from its starting
/// offset. An id that is absent from the dictionary throws KeyNotFoundException.
/// </summary>
internal static class StringTable
{
    public static string Get(int id)
    {
        return
            ResourceStrings
                .Instance
                .Get(
                    id
                );
    }

    private delegate string StringDecoder(
        int seed
    );

    private sealed class ResourceStrings
    {
        private static readonly StringDecoder
            decoder;

        public static readonly
            ResourceStrings
            Instance;

        System.Collections.Generic.Dictionary<int, string>
            strings;

        static ResourceStrings()
        {
            // decoder must be assigned before Instance is constructed, because the instance
            // constructor calls it; in the reverse order it would invoke a null delegate.
            decoder =
                StringTable
                    .Decode;

            Instance =
                new ResourceStrings();
        }

        ResourceStrings()
        {
            var resourceName = decoder(
                unchecked(-(~(-(~200292745 - 89121929) ^ -231066080) ^ -404443156 ^ 210695414) + -135295786));

            using var stream =
                ResourceStreams
                    .MSGW_WIN_24_4_0_847_fkrxqmpupd(
                        System.Reflection.Assembly
                            .GetExecutingAssembly()
                            .GetManifestResourceStream(
                                resourceName
                            )
                    );

            var length =
                stream.Length;

            using var reader =
                new System.IO.BinaryReader(stream);

            strings =
                new System.Collections.Generic.Dictionary<int, string>();

            // Length is captured once, and reading stops when the position reaches it; a repeated
            // key would make Add throw.
            while (stream.Position
                   < length)
            {
                // The key uses Position before ReadString advances it, because arguments are
                // evaluated left to right.
                strings.Add(
                    unchecked(((int)stream.Position +
                               ((~((-159556313 ^ 508299753) - -564191543) ^ -443439813) - 331115694)) ^
                              -(~(-~-262503611 + 1642957 - -262000396) << 2 >> 7)),
                    reader.ReadString()
                );
            }
        }

        public string Get(int id)
        {
            return strings[id];
        }
    }

    public static string Decode(int seed)
    {
        // Each of the four template characters is XORed with 106 and the seed, from last to first,
        // so the result is always four characters long.
        var chars = "\0\f\"\u0001".ToCharArray();
        var index = chars.Length;

        while (--index >= 0)
        {
            chars[
                    index] =
                (char)(chars[
                           index] ^
                       106 ^
                       seed);
        }

        return new string(chars);
    }
}
