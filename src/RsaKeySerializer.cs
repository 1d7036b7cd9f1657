/// <summary>
/// Converts RSAParameters to and from one byte array by writing its eight fields through
/// ByteArrayStreamExtensions in a fixed order and reading them back in that order. Clear wipes the
/// same eight fields. No field names are stored, so Serialize and Deserialize must list fields
/// identically: D, DP, DQ, Exponent, InverseQ, Modulus, P, Q.
/// </summary>
internal static class RsaKeySerializer {
    public static System.Security.Cryptography.RSAParameters Deserialize(byte[] data) {
        using System.IO.MemoryStream stream = new(data);
        // Each read continues on the shared stream where the previous one stopped, and initializer
        // assignments run in textual order, so this order is the byte layout.
        return new() {
            D = ByteArrayStreamExtensions.ReadLengthPrefixed(stream),
            DP = ByteArrayStreamExtensions.ReadLengthPrefixed(stream),
            DQ = ByteArrayStreamExtensions.ReadLengthPrefixed(stream),
            Exponent = ByteArrayStreamExtensions.ReadLengthPrefixed(stream),
            InverseQ = ByteArrayStreamExtensions.ReadLengthPrefixed(stream),
            Modulus = ByteArrayStreamExtensions.ReadLengthPrefixed(stream),
            P = ByteArrayStreamExtensions.ReadLengthPrefixed(stream),
            Q = ByteArrayStreamExtensions.ReadLengthPrefixed(stream)
        };
    }
    public static byte[] Serialize(System.Security.Cryptography.RSAParameters parameters) {
        using System.IO.MemoryStream stream = new();
        // Writing order here must match the read order in Deserialize.
        ByteArrayStreamExtensions.WriteLengthPrefixed(parameters.D, stream);
        ByteArrayStreamExtensions.WriteLengthPrefixed(parameters.DP, stream);
        ByteArrayStreamExtensions.WriteLengthPrefixed(parameters.DQ, stream);
        ByteArrayStreamExtensions.WriteLengthPrefixed(parameters.Exponent, stream);
        ByteArrayStreamExtensions.WriteLengthPrefixed(parameters.InverseQ, stream);
        ByteArrayStreamExtensions.WriteLengthPrefixed(parameters.Modulus, stream);
        ByteArrayStreamExtensions.WriteLengthPrefixed(parameters.P, stream);
        ByteArrayStreamExtensions.WriteLengthPrefixed(parameters.Q, stream);
        return stream.ToArray();
    }
    /// <summary>
    /// RSAParameters is passed by value, but its fields are array references, so the caller's
    /// arrays are the ones cleared. The struct's fields are not set to null.
    /// </summary>
    public static void Clear(System.Security.Cryptography.RSAParameters parameters) {
        ByteArrayStreamExtensions.ClearBytes(parameters.D);
        ByteArrayStreamExtensions.ClearBytes(parameters.DP);
        ByteArrayStreamExtensions.ClearBytes(parameters.DQ);
        ByteArrayStreamExtensions.ClearBytes(parameters.Exponent);
        ByteArrayStreamExtensions.ClearBytes(parameters.InverseQ);
        ByteArrayStreamExtensions.ClearBytes(parameters.Modulus);
        ByteArrayStreamExtensions.ClearBytes(parameters.P);
        ByteArrayStreamExtensions.ClearBytes(parameters.Q);
    }
}
