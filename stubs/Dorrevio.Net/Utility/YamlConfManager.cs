// Stand-in for the maker's Dorrevio.Net library: reads the application's YAML settings.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dorrevio.Net.Settings;
using YamlDotNet.RepresentationModel;

namespace Dorrevio.Net.Utility
{
    public static class YamlConfManager
    {
        private static YamlMappingNode _root = new YamlMappingNode();

        /// <summary>
        /// Loads the YAML file; the scalars of its appSetting section become AppSetting.Settings.
        /// </summary>
        public static void LoadYamlConfiguration(string path)
        {
            var yaml = new YamlStream();
            using (var reader = new StreamReader(path))
            {
                yaml.Load(reader);
            }
            _root = (YamlMappingNode)yaml.Documents[0].RootNode;
            AppSetting.Settings.Clear();
            if (Find("appSetting") is YamlMappingNode appSetting)
            {
                foreach (var setting in appSetting.Children.Where(c => c.Value is YamlScalarNode))
                {
                    AppSetting.Settings[((YamlScalarNode)setting.Key).Value] = ((YamlScalarNode)setting.Value).Value;
                }
            }
        }

        /// <summary>
        /// The value of key in section, or null when it is absent.
        /// </summary>
        public static string GetScalarValue(string section, string key)
        {
            return (Find(section, key) as YamlScalarNode)?.Value;
        }

        /// <summary>
        /// The items of the list key in section, none when it is absent.
        /// </summary>
        public static List<string> GetList(string section, string key)
        {
            var list = Find(section, key) as YamlSequenceNode;
            return list == null ? new List<string>() : list.Children.Select(n => ((YamlScalarNode)n).Value).ToList();
        }

        private static YamlNode Find(params string[] path)
        {
            YamlNode node = _root;
            foreach (var name in path)
            {
                var mapping = node as YamlMappingNode;
                if (mapping == null || !mapping.Children.TryGetValue(new YamlScalarNode(name), out node))
                {
                    return null;
                }
            }
            return node;
        }
    }
}
