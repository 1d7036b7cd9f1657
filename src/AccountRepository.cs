/*
 * Adapts the mailbox store in AccountDatabase to the Entity types used by callers, copying fields
 * each way and translating status enums between the two models. Reads turn mailboxes into new
 * Entity objects. Writes copy incoming values onto a database mailbox and then call SaveAll to
 * persist them. Calls that yield a password get raw bytes from the database, make a UTF-8 string
 * from them and then wipe the byte array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

sealed class AccountRepository : IAccountStore {

  readonly AccountDatabase database;

  public AccountRepository(AccountDatabase database) {
    if (database == null) {
      throw new ArgumentNullException(StringTable.Get(44500));
    }

    this.database = database;
  }

  /// <summary>
  /// Only Active and Suspended map, here and in ToEntityStatus; any other value throws, so a
  /// mailbox with another status cannot be converted.
  /// </summary>
  static MailboxStatus ToMailboxStatus(EntityStatus status) {
    switch (status) {
      case EntityStatus.Active:
        return MailboxStatus.Active;

      case EntityStatus.Suspended:
        return MailboxStatus.Suspended;

      default:
        throw new InvalidOperationException(StringTable.Get(44066));
    }
  }

  static EntityStatus ToEntityStatus(MailboxStatus status) {
    switch (status) {
      case MailboxStatus.Active:
        return EntityStatus.Active;

      case MailboxStatus.Suspended:
        return EntityStatus.Suspended;

      default:
        throw new InvalidOperationException(StringTable.Get(44090));
    }
  }

  static void CopyToEntity(IMailbox mailbox, Entity entity) {
    entity.ID = mailbox.ID;
    entity.Description = mailbox.Description;
    entity.Name = mailbox.Name;
    entity.Status = ToEntityStatus(mailbox.Status);
  }

  /// <summary>
  /// The ID is not copied, so a mailbox keeps the identifier the database gave it.
  /// </summary>
  static void CopyToMailbox(EntityBase entity, IMailbox mailbox) {
    mailbox.Description = entity.Description;
    mailbox.Name = entity.Name;
    mailbox.Status = ToMailboxStatus(entity.Status);
  }

  public IEnumerable<Entity> Search(string filter) {
    // Lowercasing both sides makes the match case-insensitive: filter "Sales" becomes "sales" and
    // matches a mailbox named "Sales Team". A null or empty filter returns every mailbox.
    filter = filter?.ToLowerInvariant();
    IEnumerable<IMailbox> list = this.database.GetUserMailboxes();
    if (!string.IsNullOrEmpty(filter)) {
      list = list.Where(Matches);
      // A mailbox matches when its description, name or ID contains the filter; a null field
      // counts as no match.
      bool Matches(IMailbox mailbox) => string.IsNullOrEmpty(filter) ? true : (mailbox.Description?.ToLowerInvariant().Contains(filter) ?? false) || (mailbox.Name?.ToLowerInvariant().Contains(filter) == true || (mailbox.ID?.ToLowerInvariant().Contains(filter) ?? false));
    }

    // The query is deferred, so mailboxes are read and converted only when the caller enumerates
    // the result.
    return list.Select(delegate (IMailbox mailbox) {
      Entity entity = new Entity();
      AccountRepository.CopyToEntity(mailbox, entity);
      return entity;
    });
  }

  public Entity Get(string id) {
    IMailbox mailbox = this.database.GetUserMailbox(id);
    if (mailbox == null) {
      return null;
    }

    Entity entity = new Entity();
    CopyToEntity(mailbox, entity);
    return entity;
  }

  public EntityCredentials Create(EntityBase entity) {
    byte[] password;
    IMailbox mailbox = this.database.CreateUserMailbox(out password);
    try {
      AccountRepository.CopyToMailbox(entity, mailbox);
      this.database.SaveAll();
      EntityCredentials result = new EntityCredentials() {
        Password = Encoding.UTF8.GetString(password)
      };
      AccountRepository.CopyToEntity(mailbox, result);
      return result;
    } finally {
      // Runs even when SaveAll throws, so the plaintext bytes are cleared whether the string was
      // made or the save failed.
      ByteArrayStreamExtensions.ClearBytes(password);
    }
  }

  public Entity Update(string id, EntityBase entity) {
    IMailbox mailbox = this.database.GetUserMailbox(id);
    if (mailbox == null) {
      return null;
    }

    AccountRepository.CopyToMailbox(entity, mailbox);
    this.database.SaveAll();
    // Reloading after the save returns what the database now holds rather than the caller's input,
    // or null if the mailbox is no longer found.
    mailbox = this.database.GetUserMailbox(id);
    if (mailbox == null) {
      return null;
    }

    Entity result = new Entity();
    AccountRepository.CopyToEntity(mailbox, result);
    return result;
  }

  public void Delete(string id) {
    this.database.RemoveUserMailbox(id);
    this.database.SaveAll();
  }

  public PasswordInfo GetPassword(string id) {
    // Sets a new key for the mailbox and hands back its password bytes, so each call changes the
    // password.
    this.database.ResetMailboxKey(id, out byte[] password);
    try {
      this.database.SaveAll();
      return new PasswordInfo() {
        Password = Encoding.UTF8.GetString(password)
      };
    } finally {
      ByteArrayStreamExtensions.ClearBytes(password);
    }
  }

}
