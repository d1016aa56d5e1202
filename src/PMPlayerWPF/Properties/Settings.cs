using System.Configuration;

namespace PMPlayerWPF.Properties
{
    /// <summary>
    /// The per-user Audio and TouchBack preferences, kept by the LocalFileSettingsProvider in the
    /// user's user.config. LocalSettingsPreferenceReader reads the same file and accepts only this
    /// shape: user-scoped bools serialized as strings, with no manageability attribute.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AudioEnabled
        {
            get { return (bool)this["AudioEnabled"]; }
            set { this["AudioEnabled"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TouchbackEnabled
        {
            get { return (bool)this["TouchbackEnabled"]; }
            set { this["TouchbackEnabled"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TouchbackPreferenceMigrated
        {
            get { return (bool)this["TouchbackPreferenceMigrated"]; }
            set { this["TouchbackPreferenceMigrated"] = value; }
        }
    }
}
