namespace LetsEncrypt.Texts {
    /// <summary>
    ///   強く型付けされたリソース クラスです。ローカライズされた文字列などを検索するためのものです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder により自動的に生成されました
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class LetsEncryptResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal LetsEncryptResources() {
        }
        
        /// <summary>
        ///   このクラスによって使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("LetsEncrypt.Texts.LetsEncryptResources", typeof(LetsEncryptResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   このクラスによって使用されているキャッシュされた ResourceManager インスタンスに関連付けられている
        ///   カルチャをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string LoadingChallenges {
            get {
                return ResourceManager.GetString(StringTable.Get(43631), resourceCulture);
            }
        }
        
        public static string CreatingAccount {
            get {
                return ResourceManager.GetString(StringTable.Get(43592), resourceCulture);
            }
        }
        
        public static string CertificateRequestFailed {
            get {
                return ResourceManager.GetString(StringTable.Get(43685), resourceCulture);
            }
        }
        
        public static string PlacingOrder {
            get {
                return ResourceManager.GetString(StringTable.Get(43707), resourceCulture);
            }
        }
        
        public static string ValidatingChallenges {
            get {
                return ResourceManager.GetString(StringTable.Get(43670), resourceCulture);
            }
        }
        
        public static string FinalizingOrder {
            get {
                return ResourceManager.GetString(StringTable.Get(43765), resourceCulture);
            }
        }
        
        public static string UsingExistingAccount {
            get {
                return ResourceManager.GetString(StringTable.Get(43731), resourceCulture);
            }
        }
        
        public static string StartingChallengeServer {
            get {
                return ResourceManager.GetString(StringTable.Get(43301), resourceCulture);
            }
        }
        
        public static string ChallengeFailed {
            get {
                return ResourceManager.GetString(StringTable.Get(43268), resourceCulture);
            }
        }
        
        public static string ChallengesValid {
            get {
                return ResourceManager.GetString(StringTable.Get(43295), resourceCulture);
            }
        }
        
        public static string WaitingForValidation {
            get {
                return ResourceManager.GetString(StringTable.Get(43387), resourceCulture);
            }
        }
    }
}
