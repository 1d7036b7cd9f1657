/*
 * Port numbers for implicit TLS and STARTTLS; the optional unencrypted port is left out of the
 * JSON when null.
 */
using Newtonsoft.Json;

public sealed class PortSettings2 {

  public int ImplicitTLS {
    get;
    set;
  }

  public int StartTLS {
    get;
    set;
  }

  [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
  public int? Unencrypted {
    get;
    set;
  }

}
