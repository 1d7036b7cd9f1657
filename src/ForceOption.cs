/// <summary>
/// Carries one Boolean flag, Force, with no other data.
/// </summary>
public sealed class ForceOption {

  public bool Force {
    get;
    set;
  }

}
