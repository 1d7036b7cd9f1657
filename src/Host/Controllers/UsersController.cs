/*
 * Serves an authorized API over user credentials, both through the injected credential repository:
 * a list of id and name summaries, and password retrieval for one user. Password retrieval looks
 * the user up by id first and answers 404 for an unknown id. It then fetches the password with the
 * stored ID and writes an audit entry.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;



namespace Host.Controllers
{
    [Authorize]
    public class UsersController : AuditedControllerBase
    {
        readonly ICredentialRepository _model;
        /// <summary>
        /// Initializes a new instance of the <see cref="UsersController"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="model">The model.</param>
        /// <exception cref="System.ArgumentNullException">model</exception>
        public UsersController(AcmeLogger logger, ICredentialRepository model)
            : base(logger)
        {
            // The null check lets both actions use the repository without checking it again.
            if (model == null)
                throw new System.ArgumentNullException(nameof(model));

            _model = model;
        }

        [HttpGet()]
        public ActionResult<IEnumerable<IdNamePair>> Get()
        {
            // Listing is logged at debug level only and is not recorded as an audit event.
            LoggerExtensions.LogDebug(Logger, "Users", BuildAuditEntries());

            return new ActionResult<IEnumerable<IdNamePair>>(_model.GetAllSummaries());
        }

       

        [HttpPost("{id}/password")]
        public ActionResult<PasswordInfo> PostPassword(string id)
        {
            var user = _model.FindSummary(id);
            if (user == null)
                return NotFound("User not found");
            var result = _model.GetPassword(user.ID);

            LoggerExtensions.LogAudit(Logger, "User", BuildAuditEntries(PairFactory.Create("ID", user.ID)));

            return result;
        }
    }
}
