/*
 * Returns the configured domain ports to authorized callers through GET api/Configuration. An
 * audit log entry with the caller's identity is written before the configuration service's value
 * is returned.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

namespace Host.Controllers
{
    [Authorize]
    public class ConfigurationController : AuditedControllerBase
    {
        private readonly ConfigurationService configurationService;

        public ConfigurationController(AcmeLogger logger, ConfigurationService service)
            : base(logger)
        {
            configurationService = service ?? throw new ArgumentNullException(nameof(service));
        }

        [HttpGet]
        public ActionResult<DomainPorts> Get()
        {
            LoggerExtensions.LogInformation(Logger, "Configuration | Retrieving application configuration", BuildAuditEntries());
            return configurationService.GetPorts();
        }
    }
}
