/// <summary>
/// Holds a mailbox's message count as a single integer.
/// </summary>
public sealed class MailboxStats {

  public int MailCount {
    get;
    set;
  }

}
