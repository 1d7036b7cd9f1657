internal static class RsaKeySerializer {
    /// <summary>
    /// Fields are read in the same fixed order that Serialize writes them. Each read consumes one
    /// length-prefixed block.
    /// </summary>
    public static System.Security.Cryptography.RSAParameters Deserialize(byte[] bbuff) {
        using System.IO.MemoryStream c = new(bbuff);
        return new() {
            D = ByteArrayStreamExtensions.ReadLengthPrefixed(c),
            DP = ByteArrayStreamExtensions.ReadLengthPrefixed(c),
            DQ = ByteArrayStreamExtensions.ReadLengthPrefixed(c),
            Exponent = ByteArrayStreamExtensions.ReadLengthPrefixed(c),
            InverseQ = ByteArrayStreamExtensions.ReadLengthPrefixed(c),
            Modulus = ByteArrayStreamExtensions.ReadLengthPrefixed(c),
            P = ByteArrayStreamExtensions.ReadLengthPrefixed(c),
            Q = ByteArrayStreamExtensions.ReadLengthPrefixed(c)
        };
    }
    /// <summary>
    /// Stored blobs depend on this field order: D, DP, DQ, Exponent, InverseQ, Modulus, P, Q.
    /// Reordering or inserting a field makes existing blobs deserialize into the wrong parameters.
    /// </summary>
    public static byte[] Serialize(System.Security.Cryptography.RSAParameters wparams) {
        using System.IO.MemoryStream c = new();
        ByteArrayStreamExtensions.WriteLengthPrefixed(wparams.D, c);
        ByteArrayStreamExtensions.WriteLengthPrefixed(wparams.DP, c);
        ByteArrayStreamExtensions.WriteLengthPrefixed(wparams.DQ, c);
        ByteArrayStreamExtensions.WriteLengthPrefixed(wparams.Exponent, c);
        ByteArrayStreamExtensions.WriteLengthPrefixed(wparams.InverseQ, c);
        ByteArrayStreamExtensions.WriteLengthPrefixed(wparams.Modulus, c);
        ByteArrayStreamExtensions.WriteLengthPrefixed(wparams.P, c);
        ByteArrayStreamExtensions.WriteLengthPrefixed(wparams.Q, c);
        return c.ToArray();
    }
    /// <summary>
    /// RSAParameters is a struct passed by value, but its fields are array references, so the
    /// caller's key arrays are wiped in place. Use the parameters only after serializing, never
    /// after this call.
    /// </summary>
    public static void Clear(System.Security.Cryptography.RSAParameters wparams) {
        ByteArrayStreamExtensions.ClearBytes(wparams.D);
        ByteArrayStreamExtensions.ClearBytes(wparams.DP);
        ByteArrayStreamExtensions.ClearBytes(wparams.DQ);
        ByteArrayStreamExtensions.ClearBytes(wparams.Exponent);
        ByteArrayStreamExtensions.ClearBytes(wparams.InverseQ);
        ByteArrayStreamExtensions.ClearBytes(wparams.Modulus);
        ByteArrayStreamExtensions.ClearBytes(wparams.P);
        ByteArrayStreamExtensions.ClearBytes(wparams.Q);
    }
}
