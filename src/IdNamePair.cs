/// <summary>
/// Pairs a string identifier with a string name.
/// </summary>
public sealed class IdNamePair {

  public string ID {
    get;
    set;
  }

  public string Name {
    get;
    set;
  }

}
