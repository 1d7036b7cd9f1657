/*
 * Port settings for a domain's SMTP and POP3 services; a null protocol entry is left out of the
 * JSON.
 */
using Newtonsoft.Json;

public sealed class DomainPorts {

  public string Domain {
    get;
    set;
  }

  [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
  public PortSettings2 SmtpPorts {
    get;
    set;
  }

  [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
  public PortSettings2 Pop3Ports {
    get;
    set;
  }

}
