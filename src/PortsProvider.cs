/*
 * Reads the stored SMTP and POP3 port configuration from AccountDatabase and reshapes it into a
 * DomainPorts result together with the database's domain name. A protocol with no stored
 * configuration comes back as null and is dropped from the JSON.
 */
using System;

sealed class PortsProvider : ConfigurationService {

  readonly AccountDatabase database;

  public PortsProvider(AccountDatabase database) {
    if (database == null) {
      throw new ArgumentNullException(StringTable.Get(44540));
    }

    this.database = database;
  }

  public DomainPorts GetPorts() {
    PortSettings2 smtpResult = null;
    PortSettings SmtpPorts = this.database.GetPortConfigurationValue(StringTable.Get(44490));
    if (SmtpPorts != null) {
      smtpResult = new PortSettings2() {
        ImplicitTLS = SmtpPorts.ImplicitTLS,
        StartTLS = SmtpPorts.StartTLS,
        Unencrypted = SmtpPorts.Unencrypted
      };
    }
    PortSettings2 pop3Result = null;
    PortSettings pop3Settings = this.database.GetPortConfigurationValue(StringTable.Get(44497));
    // Only the two TLS ports are copied for POP3, so its Unencrypted stays null and is left out of
    // the JSON.
    if (pop3Settings != null) {
      pop3Result = new PortSettings2() {
        ImplicitTLS = pop3Settings.ImplicitTLS,
        StartTLS = pop3Settings.StartTLS
      };
    }

    return new DomainPorts() {
      Domain = this.database.Domain,
      Pop3Ports = pop3Result,
      SmtpPorts = smtpResult
    };
  }

}
