using System;
using System.Configuration;

namespace SolleTec.Base
{
    /// <summary>The appSettings of App.config (SolleTec.exe.config next to the program).</summary>
    public static class AppConfig
    {
        public static string Get(string key, string defaultValue = null)
        {
            try
            {
                var value = ConfigurationManager.AppSettings[key];
                return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
            }
            catch (ConfigurationErrorsException)
            {
                return defaultValue;
            }
        }
    }
}
