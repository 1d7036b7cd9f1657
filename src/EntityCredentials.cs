/// <summary>
/// An entity returned on creation, carrying its generated password as text.
/// </summary>
public sealed class EntityCredentials : Entity {

  public string Password {
    get;
    set;
  }

}
