using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Blaze
{
    /// <summary>
    /// Reads the settings file AppConfig.json, shipped beside the scripts' assembly, into a
    /// settings type; each type is read once.
    /// </summary>
    public static class AppConfigManager
    {
        public const string FileName = "AppConfig.json";
        private static readonly Dictionary<Type, object> mConfigs = new Dictionary<Type, object>();

        public static T Get<T>()
        {
            lock (mConfigs)
            {
                object config;
                if (!mConfigs.TryGetValue(typeof(T), out config))
                {
                    var folder = Path.GetDirectoryName(typeof(AppConfigManager).Assembly.Location);
                    config = JsonConvert.DeserializeObject<T>(File.ReadAllText(Path.Combine(folder, FileName)));
                    mConfigs.Add(typeof(T), config);
                }

                return (T)config;
            }
        }
    }
}
