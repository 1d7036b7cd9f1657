/// <summary>
/// Carries a password as text, such as one returned after a key reset.
/// </summary>
public sealed class PasswordInfo {

  public string Password {
    get;
    set;
  }

}
