/*
 * Generates random byte tokens, 16 bytes long by default. Each byte is taken from a fixed alphabet
 * by reducing one cryptographic random byte modulo the alphabet size.
 */
using System.Linq;

internal static class TokenGenerator {
    private static readonly int DefaultLength = 16;
    /// <summary>
    /// Each character is cast to a byte, keeping only its low 8 bits.
    /// </summary>
    private static readonly byte[] TokenAlphabet = StringTable.Get(40250)
        .Select(c => (byte)c)
        .ToArray();
    public static byte[] Generate(int? length = null) {
        using System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create();
        // A zero length returns an empty array; a negative length makes the allocation throw.
        var dataLength = length ?? DefaultLength;
        var result = new byte[dataLength];
        for (int i = 0; i < dataLength; i++) {
            result[i] = Next(random);
        }
        return result;
        static byte Next(System.Security.Cryptography.RandomNumberGenerator random) {
            byte[] data = new byte[1];
            random.GetBytes(data);
            return TokenAlphabet[data[0] % TokenAlphabet.Length];
        }
    }
}
