/*
 * Common mailbox fields; Status is written to JSON by enum name rather than by number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

public class EntityBase {

  public string Name {
    get;
    set;
  }

  public string Description {
    get;
    set;
  }

  [JsonConverter(typeof (StringEnumConverter))]
  public EntityStatus Status {
    get;
    set;
  }

}
