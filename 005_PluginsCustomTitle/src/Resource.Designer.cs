namespace Plugins.CustomTitle {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resource {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager Resources {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Plugins.CustomTitle.Properties.Resource", typeof(Resource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Set title for Visual Studio to show the current project. You need to restart all instances of Visual Studio for this to take effect..
        /// </summary>
        internal static string VisualStudioProjectSetting {
            get {
                return Resources.GetString("VisualStudioProjectSetting", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to CustomTitlePluginRules.txt.
        /// </summary>
        internal static string DefaultRulesFileName {
            get {
                return Resources.GetString("DefaultRulesFileName", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to CustomTitle.UseJumpListFullPath.
        /// </summary>
        internal static string IsEnabledSettingsKey {
            get {
                return Resources.GetString("IsEnabledSettingsKey", resourceCulture);
            }
        }
    }
}
