// Stand-in for the maker's Dorrevio.Net library: the application settings that YamlConfManager loads.
using System.Collections.Generic;

namespace Dorrevio.Net.Settings
{
    public enum WEBSITE_SETTING
    {
        API_USER_NAME,
        API_USER_PASS
    }

    public static class AppSetting
    {
        /// <summary>
        /// The scalars of the YAML configuration's appSetting section.
        /// </summary>
        public static Dictionary<string, string> Settings = new Dictionary<string, string>();
    }
}
