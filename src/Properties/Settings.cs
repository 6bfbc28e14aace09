/*
 * Keeps two user-scoped Logger choices in the per-user settings store; changes persist only once
 * Save is called on Default.
 */
using System.Configuration;

namespace ECUFlasher.Properties
{
    /// <summary>
    /// User settings, kept across restarts: the Logger's last config file and interface choice.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one shared instance so that access from several threads is
        /// serialized.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastLogConfigFile
        {
            get { return (string)this[nameof(LastLogConfigFile)]; }
            set { this[nameof(LastLogConfigFile)] = value; }
        }

        /// <summary>
        /// Starts at 0 when nothing has been saved.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int LastLogInterface
        {
            get { return (int)this[nameof(LastLogInterface)]; }
            set { this[nameof(LastLogInterface)] = value; }
        }
    }
}
