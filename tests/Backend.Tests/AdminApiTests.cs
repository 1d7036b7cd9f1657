/*
 * Drives the admin controllers, the Basic authentication handler and the draining filter directly,
 * without an HTTP server, against a TestStore seeded with one active and one suspended mailbox.
 * xUnit builds a new instance for each test, so every test opens its own store at Trace level and
 * disposes it afterwards. The controllers write to an EventLogger that feeds a RecordingSink,
 * which is how the audit entries are checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Cloud.Server;
using Host.Controllers;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PlatformShared;
using Xunit;

public class AdminApiTests : IDisposable
{
    private const string Active = "mailbox_active";
    private const string Suspended = "mailbox_suspended";

    /// <summary>
    /// Alice is active and Bob suspended. The tests need both states, since a suspended mailbox
    /// refuses a password reset and only a suspended one can be deleted.
    /// </summary>
    private readonly TestStore store = new TestStore().WithMailbox(Active, "Alice", MailboxStatus.Active).WithMailbox(Suspended, "Bob", MailboxStatus.Suspended);
    private readonly RecordingSink audit;
    private readonly EventLogger logger;
    private readonly EncryptedFileStore mail;
    private readonly MailboxesController mailboxes;

    public AdminApiTests()
    {
        var database = store.Open(LogLevel.Trace);
        audit = new RecordingSink(database, store.Clock, new EnvironmentSettings(EnvironmentType.Testing));
        logger = new EventLogger(database, store.Clock);
        logger.AddSink(audit);
        mail = store.MailStore();
        // The controller reads through a StoreProxy around the same EncryptedFileStore that
        // AddMail writes to, so the mail a test adds is the mail the controller counts.
        mailboxes = SignedIn(new MailboxesController(logger, new AccountRepository(database), new StoreProxy(mail)));
    }

    public void Dispose() => store.Dispose();

    private static T SignedIn<T>(T controller) where T : ControllerBase
    {
        // UserName is the name claim type, so Identity.Name is TestStore.UserName, the value that
        // the audit entry's User detail is checked against.
        var identity = new ClaimsIdentity(new[] { new Claim("UserName", TestStore.UserName) }, "Basic", "UserName", ClaimTypes.Role);
        controller.ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(identity) } };
        return controller;
    }

    private void AddMail(string id)
    {
        // The mail counts only if it is committed; MailStoreTests shows that an uncommitted writer
        // leaves nothing.
        using var writer = mail.CreateWriter(id);
        writer.WriteLine("Subject: left");
        writer.Commit();
    }

    [Fact]
    public void MailboxesAreListedFilteredAndFound()
    {
        Assert.Equal(2, mailboxes.GetFiltered(null).Value.Count());
        // A null filter returns both mailboxes, and "ALI" still finds Alice, so the match here
        // ignores case and needs only part of the name.
        Assert.Equal(Active, Assert.Single(mailboxes.GetFiltered("ALI").Value).ID);
        Assert.Equal("Bob", mailboxes.Get(Suspended).Value.Name);
        Assert.IsType<NotFoundObjectResult>(mailboxes.Get("mailbox_none").Result);
    }

    [Fact]
    public void AnUpdateIsSavedAndAudited()
    {
        // Put takes an EntityStatus, and the reloaded mailbox must show it as the matching
        // MailboxStatus. Exactly one audit entry named Mailbox must result.
        var updated = mailboxes.Put(Active, new EntityBase { Name = "Alice B", Description = "new", Status = EntityStatus.Suspended }).Value;

        Assert.Equal(EntityStatus.Suspended, updated.Status);
        var reread = store.Reload().GetUserMailbox(Active);
        Assert.Equal("Alice B", reread.Name);
        Assert.Equal(MailboxStatus.Suspended, reread.Status);
        var entry = Assert.Single(audit.Entries, e => e.Message == "Mailbox");
        Assert.Contains(entry.Details, d => d.Key == "User" && d.Value == TestStore.UserName);
    }

    [Fact]
    public void APasswordResetIsRefusedWhileSuspendedOrWhileMailIsLeft()
    {
        // Suspended is refused before any mail exists, Active only after AddMail leaves a mail in
        // it, and an unknown id gives NotFound rather than Conflict.
        Assert.IsType<ConflictObjectResult>(mailboxes.PostPassword(Suspended).Result);
        AddMail(Active);
        Assert.IsType<ConflictObjectResult>(mailboxes.PostPassword(Active).Result);
        Assert.IsType<NotFoundObjectResult>(mailboxes.PostPassword("mailbox_none").Result);
    }

    [Fact]
    public void DeleteNeedsASuspendedMailboxAndForceWhileMailIsLeft()
    {
        // An active mailbox is refused even when it is empty. A suspended one with mail needs
        // Force set to true, and a null option counts as no force. The mailbox must survive each
        // refusal and then be gone from both the live and the reloaded database.
        Assert.IsType<ConflictObjectResult>(mailboxes.Delete(Active, null));
        AddMail(Suspended);
        Assert.IsType<ConflictObjectResult>(mailboxes.Delete(Suspended, new ForceOption { Force = false }));
        Assert.IsType<ConflictObjectResult>(mailboxes.Delete(Suspended, null));
        Assert.NotNull(store.Database.GetUserMailbox(Suspended));

        Assert.IsType<NoContentResult>(mailboxes.Delete(Suspended, new ForceOption { Force = true }));
        Assert.Null(store.Database.GetUserMailbox(Suspended));
        Assert.Null(store.Reload().GetUserMailbox(Suspended));
    }

    [Fact]
    public void MailsAreCounted()
    {
        AddMail(Active);
        AddMail(Active);

        Assert.Equal(2, mailboxes.GetCountMails(Active).Value.MailCount);
        Assert.Equal(0, mailboxes.GetCountMails(Suspended).Value.MailCount);
        Assert.IsType<NotFoundObjectResult>(mailboxes.GetCountMails("mailbox_none").Result);
    }

    [Fact]
    public void UsersAreListedByIdAndThePasswordRouteTakesAnId()
    {
        var users = SignedIn(new UsersController(logger, new CredentialStore(store.Database)));

        // The single system user has the ID systemuser_1. Posting a password by its user name
        // gives NotFound, which shows that the route expects the ID.
        var user = Assert.Single(users.Get().Value);
        Assert.Equal(("systemuser_1", TestStore.UserName), (user.ID, user.Name));
        Assert.IsType<NotFoundObjectResult>(users.PostPassword(TestStore.UserName).Result);
    }

    private async Task<AuthenticateResult> Authenticate(string authorization)
    {
        // Each call builds a new handler. InitializeAsync must run first because it gives the
        // handler the scheme and the request context that AuthenticateAsync reads.
        var handler = new BasicAuthHandler(store.Database, new SchemeOptions(), NullLoggerFactory.Instance, UrlEncoder.Default);
        var context = new DefaultHttpContext();
        if (authorization != null)
        {
            context.Request.Headers.Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(authorization));
        }
        await handler.InitializeAsync(new AuthenticationScheme("Basic", null, typeof(BasicAuthHandler)), context);
        return await handler.AuthenticateAsync();
    }

    [Fact]
    public async Task OnlyASystemUserWithItsPasswordSignsIn()
    {
        // A missing header, a wrong password and an unknown user must all fail.
        Assert.False((await Authenticate(null)).Succeeded);
        Assert.False((await Authenticate(TestStore.UserName + ":wrong")).Succeeded);
        Assert.False((await Authenticate("nobody:" + TestStore.UserPassword)).Succeeded);

        var accepted = await Authenticate(TestStore.UserName + ":" + TestStore.UserPassword);
        Assert.True(accepted.Succeeded);
        Assert.Equal(TestStore.UserName, accepted.Principal.Identity.Name);
    }

    [Fact]
    public void RequestsAreRefusedWhileDraining()
    {
        var filter = new DrainingRequestFilter();
        var context = new ActionExecutingContext(new ActionContext(new DefaultHttpContext(), new RouteData(), new ActionDescriptor()), new List<IFilterMetadata>(), new Dictionary<string, object>(), mailboxes);

        DrainingRequestFilter.StartDraining();
        filter.OnActionExecuting(context);

        // While draining, the filter short-circuits the action by setting Result to a bare 503.
        Assert.Equal(StatusCodes.Status503ServiceUnavailable, Assert.IsType<StatusCodeResult>(context.Result).StatusCode);
    }

    /// <summary>
    /// Returns the same default options for every scheme name and never reports changes.
    /// </summary>
    private sealed class SchemeOptions : IOptionsMonitor<AuthenticationSchemeOptions>
    {
        public AuthenticationSchemeOptions CurrentValue { get; } = new AuthenticationSchemeOptions();
        public AuthenticationSchemeOptions Get(string name) => CurrentValue;
        public IDisposable OnChange(Action<AuthenticationSchemeOptions, string> listener) => null;
    }
}
