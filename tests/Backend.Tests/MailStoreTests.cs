/*
 * Exercises EncryptedFileStore for one mailbox. Mail is kept only after Commit, is unreadable as
 * plain text on disk, and reads back only with the mailbox key. Removing the mailbox folder needs
 * force while mail is left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

public class MailStoreTests
{
    private const string Id = "mailbox_a";

    /// <summary>
    /// The writer is disposed when the method returns, committed or not. The name read through
    /// ISecureResource is the key that ListKeys reports.
    /// </summary>
    private static string WriteMail(EncryptedFileStore mail, bool commit, params string[] lines)
    {
        using var writer = mail.CreateWriter(Id);
        foreach (var line in lines)
        {
            writer.WriteLine(line);
        }
        if (commit)
        {
            writer.Commit();
        }
        return ((ISecureResource)writer).Name;
    }

    [Fact]
    public void MailIsListedCountedReadBackWithThePasswordAndRemoved()
    {
        using var store = new TestStore().WithMailbox(Id, "Alice", MailboxStatus.Active);
        store.Open();
        var mail = store.MailStore();

        var name = WriteMail(mail, true, "Subject: hello", "", "body \u00e4 \u0436");

        Assert.Equal(name, Assert.Single(mail.ListKeys(Id)));
        Assert.Equal(1, mail.Count(Id));
        var lines = new List<string>();
        using (var reader = mail.OpenReader(Id, name, store.MailboxKeys[Id]))
        {
            while (!reader.IsAtEnd)
            {
                lines.Add(reader.ReadLine());
            }
        }
        // The test expects ä to come back intact and ж as a question mark.
        Assert.Equal(new[] { "Subject: hello", "", "body \u00e4 ?" }, lines);
        // Latin1 maps every byte to one character, so "hello" would be found if the subject were
        // stored unencrypted.
        Assert.DoesNotContain("hello", File.ReadAllText(Path.Combine(store.Paths.DataDirectory, Id, name + ".dat"), Encoding.Latin1));

        mail.DeleteKey(Id, name);
        Assert.Equal(0, mail.Count(Id));
        // Deleting a name that is already gone throws.
        Assert.Throws<InvalidOperationException>(() => mail.DeleteKey(Id, name));
    }

    [Fact]
    public void AWrongPasswordOpensNothing()
    {
        using var store = new TestStore().WithMailbox(Id, "Alice", MailboxStatus.Active);
        store.Open();
        var mail = store.MailStore();
        var name = WriteMail(mail, true, "secret");
        var wrong = Encoding.ASCII.GetBytes(new string('x', 32));

        Assert.True(store.Database.GetMailboxKeyVerified(Id, store.MailboxKeys[Id]));
        Assert.False(store.Database.GetMailboxKeyVerified(Id, wrong));
        // ThrowsAny accepts any exception type from opening with the wrong 32-byte key.
        Assert.ThrowsAny<Exception>(() => mail.OpenReader(Id, name, wrong));
    }

    [Fact]
    public void AnUncommittedWriterLeavesNothing()
    {
        using var store = new TestStore().WithMailbox(Id, "Alice", MailboxStatus.Active);
        store.Open();
        var mail = store.MailStore();

        WriteMail(mail, false, "never sent");

        Assert.Equal(0, mail.Count(Id));
        Assert.Empty(mail.ListKeys(Id));
        // Directory.GetFiles throws when the folder is missing, so this also requires that the
        // mailbox folder exists but is empty.
        Assert.Empty(Directory.GetFiles(Path.Combine(store.Paths.DataDirectory, Id)));
    }

    [Fact]
    public void DeleteRemovesAFolderWithMailOnlyWhenForced()
    {
        using var store = new TestStore().WithMailbox(Id, "Alice", MailboxStatus.Active);
        store.Open();
        var mail = store.MailStore();
        WriteMail(mail, true, "kept");
        var folder = Path.Combine(store.Paths.DataDirectory, Id);

        // Without force, the delete must fail with an IOException or a subtype and leave the
        // folder in place.
        Assert.ThrowsAny<IOException>(() => mail.Delete(Id, false));
        Assert.True(Directory.Exists(folder));
        mail.Delete(Id, true);
        Assert.False(Directory.Exists(folder));
    }
}
