/*
 * Holds the user's saved capture device index and server host, and the application-wide port,
 * behind one synchronized shared instance read through Default.
 */
using System.Configuration;

namespace SpeakerShare.Properties
{
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int Device
        {
            get { return (int)this["Device"]; }
            set { this["Device"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Host
        {
            get { return (string)this["Host"]; }
            set { this["Host"] = value; }
        }

        /// <summary>
        /// Port has no setter and is application-scoped, so it comes from the application's
        /// configuration with 8765 as default; the tests listen on it.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("8765")]
        public int Port
        {
            get { return (int)this["Port"]; }
        }
    }
}
