/*
 * Strongly typed user-scoped settings holding four boolean flags, each read and written through
 * the ApplicationSettingsBase indexer under a key equal to its property name. One shared instance
 * is exposed through Default and wrapped with Synchronized so that several threads can reach it. A
 * flag with no stored value takes the string in its DefaultSettingValue attribute, converted to
 * bool; values changed at run time persist per user only after Save is called on the instance.
 */
namespace This.Configuration {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.5" +
        ".0.0")]
    public sealed class DiagnosticsSettings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized returns a thread-safe wrapper around the new instance, and every caller of
        /// Default shares that one object.
        /// </summary>
        private static DiagnosticsSettings defaultInstance = ((DiagnosticsSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new DiagnosticsSettings())));
        
        public DiagnosticsSettings() {
        }
        
        private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {
        }
        
        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
        }
        
        public static DiagnosticsSettings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Default False: tree display of parts is off until a user setting stores true.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowPartsInTree {
            get {
                // The indexer returns object, so the key must match a defined setting and the
                // stored value must unbox to bool.
                return ((bool)(this["ShowPartsInTree"]));
            }
            set {
                this["ShowPartsInTree"] = value;
            }
        }
        
        /// <summary>
        /// Default True, so this flag is on for a user with no stored value.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowRegionViewInTree {
            get {
                return ((bool)(this["ShowRegionViewInTree"]));
            }
            set {
                this["ShowRegionViewInTree"] = value;
            }
        }
        
        /// <summary>
        /// Default False, so the flag is off until it is set and saved.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowOnlyActiveItems {
            get {
                return ((bool)(this["ShowOnlyActiveItems"]));
            }
            set {
                this["ShowOnlyActiveItems"] = value;
            }
        }
        
        /// <summary>
        /// Default True, so the flag reads true until a user value of false is stored.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CallUpgrade {
            get {
                return ((bool)(this["CallUpgrade"]));
            }
            set {
                this["CallUpgrade"] = value;
            }
        }
    }
}
