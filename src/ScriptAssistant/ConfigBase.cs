using System;
using System.Configuration;
using System.Linq;
using static Utilities.Logger;

namespace ScriptAssistant
{
    /// <summary>
    /// Provides services for reading and writing values to the configuration
    /// file for the current application.
    /// 
    /// Call an overload of the protected Get method to read a value from
    /// the configuration file. For example,
    ///     `Get("version", "0.0.0.0")`
    /// 
    /// Call an overload of the protected Set method to write a value to the
    /// configuration file. For example,
    ///     `Set("version", Version)`
    /// </summary>
    public abstract class ConfigBase
    {
        private readonly Configuration _config;
#if DEBUG
        private const bool IsDebug = true;
#else
        private const bool IsDebug = false;
#endif
        protected ConfigBase (string path)
        {
            var configFileMap = new ExeConfigurationFileMap { ExeConfigFilename = path };

            try
            {
                _config = ConfigurationManager.OpenMappedExeConfiguration(
                    configFileMap,  
                    ConfigurationUserLevel.None);
            }
            catch (Exception e)
            {
                Default.Write(1, $"Couldn't open config file at " +
                    $"{path}, assuming defaults. Reason: {e}");
                _config = null;
            }
        }

        /// <summary>
        /// Reads a string value with the specified key from the config.
        /// If the key cannot be found or the value is empty,
        /// returns the specified default value instead.
        /// </summary>
        /// <param name="name">the config key</param>
        /// <param name="debugDefaultValue">a debug value to be used instead</param>
        /// <param name="defaultValue">a default value to use as a fallback</param>
        /// <returns>a string at the key</returns>
        protected string Get(string name, string defaultValue,
            string debugDefaultValue = null)
        {
            if (_config == null) return defaultValue;

            var v = _config.AppSettings.Settings[name];

            if (v != null && !string.IsNullOrEmpty(v.Value))
                return v.Value;

            return defaultValue;
        }

        /// <summary>
        /// Reads an int value with the specified key from the config.
        /// If the key cannot be found or the value cannot be parsed,
        /// returns the specified default value instead.
        /// </summary>
        /// <param name="name">the config key</param>
        /// <param name="defaultValue">a default value to use as a fallback</param>
        /// <param name="debugDefaultValue">a debug value to be used instead</param>
        /// <returns>an int at the key</returns>
        protected int Get(string name, int defaultValue, int? debugDefaultValue = null)
        {
            var str = Get(name, (string)null);
            return string.IsNullOrEmpty(str) || !int.TryParse(str, out var v) ?
                defaultValue :
                v;
        }

        /// <summary>
        /// Reads an bool value with the specified key from the config.
        /// If the key cannot be found or the value cannot be parsed,
        /// returns the specified default value instead.
        /// </summary>
        /// <param name="name">the config key</param>
        /// <param name="defaultValue">a default value to use as a fallback</param>
        /// <param name="debugDefaultValue">a debug value to be used instead</param>
        /// <returns>a bool at the key</returns>
        protected bool Get(string name, bool defaultValue, bool? debugDefaultValue = false)
        {
            var str = Get(name, (string)null);

            return string.IsNullOrEmpty(str) || !bool.TryParse(str, out var v) ? 
                defaultValue : 
                v;
        }

        /// <summary>
        /// Reads a TimeSpan value with the specified key from the config.
        /// If the key cannot be found or the value cannot be parsed,
        /// returns the specified default value instead.
        /// </summary>
        /// <param name="name">the config key</param>
        /// <param name="defaultValue">a default value to use as a fallback</param>
        /// <param name="debugDefaultValue">a debug value to be used instead</param>
        /// <returns>a TimeSpan at the key</returns>
        protected TimeSpan Get(string name, TimeSpan defaultValue, TimeSpan? debugDefaultValue = null)
        {
            var str = Get(name, (string)null);

            return string.IsNullOrEmpty(str) || !TimeSpan.TryParse(str, out var v) ?
                defaultValue :
                v;
        }

        /// <summary>
        /// Reads an enum value with the specified key from the config.
        /// If the key cannot be found or the value cannot be parsed,
        /// returns the specified default value instead.
        /// </summary>
        /// <param name="name">the config key</param>
        /// <param name="defaultValue">a default value to use as a fallback</param>
        /// <param name="debugDefaultValue">a debug value to be used instead</param>
        /// <returns>an enum value at the key</returns>
        protected T GetEnum<T>(string name, T defaultValue, T? debugDefaultValue = null) where T : struct
        {
            var str = Get(name, (string)null);

            return string.IsNullOrEmpty(str) || !Enum.TryParse<T>(str, true, out var v) ? 
                defaultValue :
                v;
        }

        /// <summary>
        /// Writes a string value with the specified key to the config,
        /// saving the config after doing so.
        /// </summary>
        /// <param name="name">the config key</param>
        /// <param name="value">a value to write</param>
        protected void Set(string name, string value)
        {
            var settings = _config?.AppSettings?.Settings;

            if (settings == null) return;

            var v = settings[name];

            if (v == null)
            {
                settings.Add(name, value);
            }
            else
            {
                v.Value = value;
            }

            try
            {
                _config.Save();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Writes an int value with the specified key to the config,
        /// saving the config after doing so.
        /// </summary>
        /// <param name="name">the config key</param>
        /// <param name="value">a value to write</param>
        protected void Set(string name, int value) =>
            Set(name, value.ToString());

        /// <summary>
        /// Writes a bool value with the specified key to the config,
        /// saving the config after doing so.
        /// </summary>
        /// <param name="name">the config key</param>
        /// <param name="value">a value to write</param>
        protected void Set(string name, bool value) =>
            Set(name, value.ToString());

        /// <summary>
        /// Writes a TimeSpan value with the specified key to the config,
        /// saving the config after doing so.
        /// </summary>
        /// <param name="name">the config key</param>
        /// <param name="value">a value to write</param>
        protected void Set(string name, TimeSpan value) =>
            Set(name, value.ToString());

        /// <summary>
        /// Writes an enum value with the specified key to the config,
        /// saving the config after doing so.
        /// </summary>
        /// <param name="name">the config key</param>
        /// <param name="value">a value to write</param>
        protected void SetEnum<T>(string name, T value) where T : struct
        {
            Set(name, value.ToString());
        }
    }
}
