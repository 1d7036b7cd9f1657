/*
 * Base for API controllers routed under api/[controller]. Actions are refused while the server
 * drains, and response caching is disabled. Subclasses get a logger and a helper that prefixes
 * audit entries with the caller's identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

[Microsoft.AspNetCore.Mvc.Route("api/[controller]")]
[Microsoft.AspNetCore.Mvc.ApiController]
[Microsoft.AspNetCore.Mvc.TypeFilter(typeof(DrainingRequestFilter))]
[Microsoft.AspNetCore.Mvc.ResponseCache(Location = Microsoft.AspNetCore.Mvc.ResponseCacheLocation.None, NoStore = true)]
public class AuditedControllerBase : ControllerBase
{
    protected readonly AcmeLogger Logger;

    public AuditedControllerBase(AcmeLogger logger)
    {
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected KeyValuePair<string, string>[] BuildAuditEntries(params KeyValuePair<string, string>[] entries)
    {
        var auditEntries = new List<KeyValuePair<string, string>>();
        // The user name always comes first. For claims identities, the preferred_username claim
        // follows as Email, which is null when the claim is absent. The caller's entries come
        // after these, in order.
        auditEntries.Add(PairFactory.Create("User", User.Identity.Name));
        if (User.Identity is ClaimsIdentity identity)
        {
            auditEntries.Add(PairFactory.Create("Email", identity.Claims.FirstOrDefault(p => p.Type == "preferred_username")?.Value));
        }
        auditEntries.AddRange(entries);
        return auditEntries.ToArray();
    }
}
