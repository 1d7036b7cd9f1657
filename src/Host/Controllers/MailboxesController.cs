/*
 * Exposes mailbox accounts over an authorized HTTP API for listing, lookup, creation, update,
 * password retrieval, deletion and mail counting. Each action that takes an id first loads the
 * mailbox through the account store and answers 404 when it is absent, then works with the stored
 * ID rather than the route value. The maintenance service supplies the mail count that gates
 * password retrieval and deletion, and it removes mailbox contents. Audit entries are written only
 * after the store call returns, so a store call that throws leaves no audit record.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace Host.Controllers
{
    [Authorize]
    public class MailboxesController : AuditedControllerBase
    {
        /// <summary>
        /// Account store used for search, lookup, creation, update, deletion and passwords.
        /// </summary>
        readonly IAccountStore _model;
        /// <summary>
        /// Maintenance service whose Count result is reported as the mail count and which removes
        /// mailbox contents.
        /// </summary>
        readonly IMailboxMaintenanceService _deleterModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="MailboxesController"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="model">The model.</param>
        /// <param name="deleterModel">The deleter model.</param>
        /// <exception cref="System.ArgumentNullException">model</exception>
        public MailboxesController(AcmeLogger logger, IAccountStore model,
            IMailboxMaintenanceService deleterModel)
            : base(logger)
        {
            // Both dependencies are checked here, so the actions below use them without null
            // checks.
            if (model == null)
                throw new ArgumentNullException(nameof(model));

            if (deleterModel == null)
                throw new ArgumentNullException(nameof(deleterModel));

            _model = model;
            _deleterModel = deleterModel;
        }


        [HttpGet()]
        public ActionResult<IEnumerable<Entity>> GetFiltered([FromQuery] string filter)
        {
            // Listing is logged at debug level only and is not recorded as an audit event.
            LoggerExtensions.LogDebug(Logger, "Mailboxes", BuildAuditEntries());

            // The filter goes to Search unchanged, including null when the query string omits it.
            return new ActionResult<IEnumerable<Entity>>(_model.Search(filter));
        }

        [HttpGet("{id}")]
        public ActionResult<Entity> Get(string id)
        {
            var item = _model.Get(id);
            if (item == null)
                return NotFound("Mailbox not found");

            LoggerExtensions.LogDebug(Logger, "Mailboxes", BuildAuditEntries(PairFactory.Create("ID", id)));

            return item;
        }

        [HttpPost()]
        public ActionResult<EntityCredentials> Post([FromBody] EntityBase mailbox)
        {
            var item = _model.Create(mailbox);

            // Create may return null, in which case no audit entry is written and the null is
            // returned as is.
            if (item != null)
                LoggerExtensions.LogAudit(Logger, "Mailbox", BuildAuditEntries(PairFactory.Create("ID", item.ID)));

            return item;
        }

        [HttpPost("{id}/password")]
        public ActionResult<PasswordInfo> PostPassword(string id)
        {
            var mailbox = _model.Get(id);

            if (mailbox == null)
                return NotFound("Mailbox not found");
            
            if (mailbox.Status != EntityStatus.Active)
                return Conflict("Mailbox is suspended");

            // A non-zero count from the maintenance service blocks retrieval with the same 409 as
            // a non-active mailbox. For example, a Count of 3 returns Conflict before any password
            // is read.
            if (_deleterModel.Count(mailbox.ID)>0)
                return Conflict("Mailbox is suspended");

            var result = _model.GetPassword(mailbox.ID);

            LoggerExtensions.LogAudit(Logger, "Mailbox", BuildAuditEntries(PairFactory.Create("ID", mailbox.ID)));

            return result;
        }

        [HttpPut("{id}")]
        public ActionResult<Entity> Put(string id, [FromBody] EntityBase value)
        {
            var mailbox = _model.Get(id);

            if (mailbox == null)
                return NotFound("Mailbox not found");

            // Existence is checked first so that an unknown id gives 404 instead of reaching
            // Update.
            var res = _model.Update(id, value);

            LoggerExtensions.LogAudit(Logger, "Mailbox", BuildAuditEntries(PairFactory.Create("ID", mailbox.ID)));

            return res;
        }


        [HttpDelete("{id}")]
        public ActionResult Delete(string id, [FromBody] ForceOption? deleteModel)
        {
            Entity? mailbox = _model.Get(id);
            if (mailbox == null)
                return NotFound("Mailbox not found");

            // Deletion is allowed only for a Suspended mailbox; any other status gives 409.
            if (mailbox.Status != EntityStatus.Suspended)
                return Conflict("Mailbox is not suspended");
            // Only an explicit true Force deletes a mailbox that still holds mail; a missing body
            // or Force value counts as false, as it does for the removal below.
            if (deleteModel?.Force != true && _deleterModel.Count(mailbox.ID) > 0)
                return Conflict("Mailbox is not suspended");

            // The account is deleted before the content removal below is started.
            _model.Delete(mailbox.ID);

            LoggerExtensions.LogDebug(Logger, "Mailbox", BuildAuditEntries(PairFactory.Create("Mailbox", mailbox.ID)));
            LoggerExtensions.LogDebug(Logger, "Delete Mailbox started", BuildAuditEntries(PairFactory.Create("Mailbox", mailbox.ID)));
            // Content removal runs on a thread-pool task that is not awaited, so the 204 is
            // returned before it finishes. Any exception it throws is only logged inside the task,
            // and the lambda captures mailbox and deleteModel.
            _ = Task.Run(() =>
            {
                try
                {
                    _deleterModel.Delete(mailbox.ID, deleteModel?.Force ?? false);
                    LoggerExtensions.LogDebug(Logger, "Mailbox", BuildAuditEntries(PairFactory.Create("Mailbox", mailbox.ID)));
                }
                catch (Exception ex)
                {
                    LoggerExtensions.LogException(Logger, "Error when delete mailbox", ex, BuildAuditEntries(PairFactory.Create("Mailbox", mailbox.ID)));
                }

            });

            // The audit text gains " by admin " when Force is true, so Force true logs "Delete
            // Mailbox by admin ".
            LoggerExtensions.LogAudit(Logger, "Delete Mailbox" + (deleteModel?.Force ?? false ? " by admin " : ""),
                BuildAuditEntries(PairFactory.Create("Mailbox", mailbox.ID)));

            return NoContent();
        }
        
        [HttpGet("{id}/countmails")]
        public ActionResult<MailboxStats> GetCountMails(string id)
        {
            var res = new MailboxStats();
            var item = _model.Get(id);
            if (item == null)
                return NotFound("User not found");

            // MailCount is taken directly from the maintenance service's Count for the stored ID.
            res.MailCount = _deleterModel.Count(item.ID);

            LoggerExtensions.LogDebug(Logger, "Count mail", BuildAuditEntries(PairFactory.Create("Mailbox", item.ID)));
            return res;
        }
    }
}
