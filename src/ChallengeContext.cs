/*
 * Pairs a settable token with a map from account key type to response bytes; the map instance is
 * never replaced.
 */
using System.Collections.Generic;

public sealed class ChallengeContext
{
    string token;
    public string Token
    {
        get
        {
            return token;
        }
        set
        {
            token = value;
        }
    }
    readonly Dictionary<AccountKeyType, byte[]> responses = new();
    public Dictionary<AccountKeyType, byte[]> Responses => responses;
}
