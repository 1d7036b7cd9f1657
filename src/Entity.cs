/// <summary>
/// Adds an identifier to the shared name, description and status fields.
/// </summary>
public class Entity : EntityBase {

  public string ID {
    get;
    set;
  }

}
