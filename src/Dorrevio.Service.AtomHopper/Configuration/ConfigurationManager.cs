using Dorrevio.Net.Utility;
using System;
using System.Collections.Generic;

namespace Dorrevio.Service.AtomHopper.Configuration
{
    /// <summary>
    /// This object will help you get application settings and any configuration setting 
    /// required by the application.
    /// </summary>
    public class ConfigurationManager
    {
        public Boolean SaveFeeds { get; set; }
        public List<String> AtomHopperFeedsIdentity { get; set; }
        public List<String> AtomHopperFeedsServers { get; set; }
        public List<String> AtomHopperFeedsNova { get; set; }
        public List<String> AtomHopperFeedsCMS { get; set; }
        /// <summary>
        /// This value is appended verbatim to the Identity query string after the marker, so a
        /// non-empty value must start with '&amp;'.
        /// </summary>
        public String IdentityFeedQueryParam { get; set; }

        /// <summary>
        /// This constructor will load the application configuration.
        /// </summary>
        public ConfigurationManager()
        {
            AtomHopperFeedsIdentity = new List<string>();
            AtomHopperFeedsServers = new List<string>();
            AtomHopperFeedsNova = new List<string>();
            AtomHopperFeedsCMS = new List<string>();

            LoadConfig();
        } //ConfigurationManager

        /// <summary>
        /// This function will load all the data provided by the configuration file.
        /// </summary>
        public void LoadConfig()
        {
            // Entries are appended, not replaced. A second call duplicates every endpoint, and
            // duplicate endpoints make AtomHopper's marker dictionaries throw on Add.
            try
            {
                // A null value gives false. Any text other than true or false, in any case, throws
                // and is rethrown below.
                SaveFeeds = Convert.ToBoolean(YamlConfManager.GetScalarValue("appSetting", "SaveFeeds"));
                IdentityFeedQueryParam = YamlConfManager.GetScalarValue("appSetting", "IdentityFeedQueryParam");

                List<string> atomHopperFeedsIdentityString = YamlConfManager.GetList("atomHopperFeeds", "identity");
                List<string> atomHopperFeedsServersString = YamlConfManager.GetList("atomHopperFeeds", "servers");
                List<string> atomHopperFeedsNovaString = YamlConfManager.GetList("atomHopperFeeds", "nova");
                List<string> atomHopperFeedsCMSString = YamlConfManager.GetList("atomHopperFeeds", "cms");

                //Load config for each Atom Hopper feeds
                foreach (string node in atomHopperFeedsIdentityString)
                {
                    AtomHopperFeedsIdentity.Add(node);
                }

                foreach (string node in atomHopperFeedsServersString)
                {
                    AtomHopperFeedsServers.Add(node);
                }

                foreach (string node in atomHopperFeedsNovaString)
                {
                    AtomHopperFeedsNova.Add(node);
                }

                foreach (string node in atomHopperFeedsCMSString)
                {
                    AtomHopperFeedsCMS.Add(node);
                }
            }
            catch (Exception ex)
            {
                // Rethrowing fails this constructor, and with it AtomHopper's field initializer,
                // so no AtomHopper is built.
                DorrevioException.LogException("AtomHopperNSAService configuration error", ERROR_CODE.ARGUMENT_ERROR, ERROR_SEVERITY.Critical, ex);

                // crash and burn ... 
                throw;
            }
        } //LoadConfig
    } //class ConfigurationManager
} //namespace Dorrevio.Service.AtomHopper.Configuration
