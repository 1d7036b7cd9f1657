namespace Host.Web.Texts
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Localization
    {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Localization()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager(StringTable.Get(35882), typeof(Localization).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        public static string About
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(35846), resourceCulture);
            }
        }

        public static string Cancel
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(35852), resourceCulture);
            }
        }

        public static string CreateMailbox
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(35861), resourceCulture);
            }
        }

        public static string DeleteMailbox
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(35939), resourceCulture);
            }
        }

        public static string Details
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(35953), resourceCulture);
            }
        }

        public static string EditMailbox
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(35961), resourceCulture);
            }
        }

        public static string Help
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(35909), resourceCulture);
            }
        }

        public static string KeepMailboxPasswordMessage1
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(35912), resourceCulture);
            }
        }

        public static string KeepMailboxPasswordMessage2
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(36004), resourceCulture);
            }
        }

        public static string LanguageColon
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(35968), resourceCulture);
            }
        }

        public static string LoginAction
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(35982), resourceCulture);
            }
        }

        public static string LoginTitle
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(35994), resourceCulture);
            }
        }

        public static string MailboxAccessForArchiving
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(36071), resourceCulture);
            }
        }

        public static string MailboxAddSucessMessage
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(36033), resourceCulture);
            }
        }

        public static string MailboxAddTitle
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(36057), resourceCulture);
            }
        }

        public static string MailboxDeleteFailMessageIntroColon
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33577), resourceCulture);
            }
        }

        public static string MailboxDeleteFailNotEmpty
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33546), resourceCulture);
            }
        }

        public static string MailboxDeleteFailStatus
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33636), resourceCulture);
            }
        }

        public static string MailboxDeleteMessage
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33660), resourceCulture);
            }
        }

        public static string MailboxDeleteTitle
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33619), resourceCulture);
            }
        }

        public static string MailboxDescription
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33700), resourceCulture);
            }
        }

        public static string MailboxDescriptionColon
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33721), resourceCulture);
            }
        }

        public static string MailboxEditTitle
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33681), resourceCulture);
            }
        }

        public static string Mailboxes
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33760), resourceCulture);
            }
        }

        public static string MailboxForceDeleteWarning
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33770), resourceCulture);
            }
        }

        public static string MailboxID
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33732), resourceCulture);
            }
        }

        public static string MailboxIDColon
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33742), resourceCulture);
            }
        }

        public static string MailboxMailCount
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33759), resourceCulture);
            }
        }

        public static string MailboxMustBeEmptyMessage
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33326), resourceCulture);
            }
        }

        public static string MailboxMustBeSuspendedMessage
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33288), resourceCulture);
            }
        }

        public static string MailboxName
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33382), resourceCulture);
            }
        }

        public static string MailboxNameColon
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33394), resourceCulture);
            }
        }

        public static string MailboxNotFound
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33349), resourceCulture);
            }
        }

        public static string MailboxPasswordColon
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33365), resourceCulture);
            }
        }

        public static string MailboxStatus
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33448), resourceCulture);
            }
        }

        public static string MailboxStatusColon
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33462), resourceCulture);
            }
        }

        public static string No
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33419), resourceCulture);
            }
        }

        public static string Ok
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33420), resourceCulture);
            }
        }

        public static string PasswordColon
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33425), resourceCulture);
            }
        }

        public static string PasswordOfRemoteUser
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33439), resourceCulture);
            }
        }

        public static string PasswordResetFailMessageIntroColon
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33522), resourceCulture);
            }
        }

        public static string PasswordResetFailNotEmpty
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33495), resourceCulture);
            }
        }

        public static string PasswordResetFailStatus
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33073), resourceCulture);
            }
        }

        public static string PasswordResetMessage
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33033), resourceCulture);
            }
        }

        public static string PasswordResetSuccessMessage
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33052), resourceCulture);
            }
        }

        public static string PasswordResetTitle
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33144), resourceCulture);
            }
        }

        public static string POP3Proxy
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33101), resourceCulture);
            }
        }

        public static string POP3ProxyMessage
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33111), resourceCulture);
            }
        }

        public static string POP3ServerColon
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33190), resourceCulture);
            }
        }

        public static string PortEncryptionColon
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33206), resourceCulture);
            }
        }

        public static string ReadAndUnderstoodWarning
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33162), resourceCulture);
            }
        }

        public static string Refresh
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33253), resourceCulture);
            }
        }

        public static string RemoteCredentialsHint
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33261), resourceCulture);
            }
        }

        public static string ResetPassword
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33219), resourceCulture);
            }
        }

        public static string SearchByKeyword
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33233), resourceCulture);
            }
        }

        public static string ServerNameColon
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(32801), resourceCulture);
            }
        }

        public static string SettingsTitle
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(32817), resourceCulture);
            }
        }

        public static string SigninFailed
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(32831), resourceCulture);
            }
        }

        public static string SignOut
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(32778), resourceCulture);
            }
        }

        public static string SMTPAddressColon
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(32786), resourceCulture);
            }
        }

        public static string SMTPPort25Hint
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(32869), resourceCulture);
            }
        }

        public static string SMTPProxy
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(32882), resourceCulture);
            }
        }

        public static string SMTPProxyMessage
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(32892), resourceCulture);
            }
        }

        public static string SMTPServerColon
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(32847), resourceCulture);
            }
        }

        public static string StatusActive
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(32863), resourceCulture);
            }
        }

        public static string StatusSuspended
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(32938), resourceCulture);
            }
        }

        public static string SuspendedStatusExplanation
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(32954), resourceCulture);
            }
        }

        public static string UnexpectedErrorColon
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(32919), resourceCulture);
            }
        }

        public static string UserNameColon
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33002), resourceCulture);
            }
        }

        public static string UserPasswordResetAction
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(33016), resourceCulture);
            }
        }

        public static string UserPasswordResetAdminForced
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(32976), resourceCulture);
            }
        }

        public static string UserPasswordResetOldPasswordMessage
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(34607), resourceCulture);
            }
        }

        public static string UserPasswordResetSuccessMessage
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(34579), resourceCulture);
            }
        }

        public static string UserPasswordResetTitle
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(34675), resourceCulture);
            }
        }

        public static string UserPasswordResetWrongPassword
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(34632), resourceCulture);
            }
        }

        public static string Yes
        {
            get
            {
                return ResourceManager.GetString(StringTable.Get(34729), resourceCulture);
            }
        }
    }
}
