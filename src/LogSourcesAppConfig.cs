/*
 * Supplies log levels from the executable's configuration file. GetDefaultLevel reads one app
 * setting, and GetLevel looks a source name up in a table built from the system.diagnostics
 * section. The table is read on the first GetLevel call, kept in a static field and never reread,
 * so later edits to the config file are not seen.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;

namespace DRAVEVIO.TELRINIA.ABInstaller.Logging
{
	public class LogSourcesAppConfig
	{
		private static Dictionary<string, SourceLevels> _config;
		private static Dictionary<string, SourceLevels> Config
		{
			get
			{
				if (_config == null)
				{
					_config = GetLevelsFromAppConfig();
				}
				return _config;
			}
		}

		/// <summary>
		/// Returns the LogLevel as defined in application config file for logging component
		/// </summary>
		/// <param name="logSourceName">logging component</param>
		/// <param name="defaultLevel">Default log level if doesn't exist in application config file</param>
		/// <returns>defined log level in config file</returns>
		public static SourceLevels GetLevel(string logSourceName, SourceLevels defaultLevel = SourceLevels.Warning)
		{
			// Keys match with exact case, since the dictionary uses the default string comparer; a
			// source missing from the section gets defaultLevel.
			return (Config.ContainsKey(logSourceName) ? Config[logSourceName] : defaultLevel);
		}

		/// <summary>
		/// Fetching default log level from application config file
		/// </summary>
		/// <returns>SourceLevels</returns>
		public static SourceLevels GetDefaultLevel()
		{
			SourceLevels defaultLevel = SourceLevels.Information;

			if (ConfigurationManager.AppSettings[LogConstants.DefaultLevelKey] != null)
			{
				var strlevel = ConfigurationManager.AppSettings[LogConstants.DefaultLevelKey];
				// IsDefined accepts only an exact, case-sensitive member name, so "warning" or "4"
				// leaves the default Information, unlike the case-insensitive parse used for
				// sources below.
				if (Enum.IsDefined(typeof(SourceLevels), strlevel))
				{
					defaultLevel = (SourceLevels)Enum.Parse(typeof(SourceLevels), strlevel);
				}
			}

			return defaultLevel;
		}

		private static Dictionary<string, SourceLevels> GetLevelsFromAppConfig()
		{
			var result = new Dictionary<string, SourceLevels>();
			var diag = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).GetSection("system.diagnostics");
			ConfigurationElementCollection sources = diag.ElementInformation.Properties["sources"].Value as ConfigurationElementCollection;
			ConfigurationElementCollection switches = diag.ElementInformation.Properties["switches"].Value as ConfigurationElementCollection;

			var switchValues = new Dictionary<string, string>();
			foreach (var switchInfo in switches)
			{
				var sw = ((ConfigurationElement)switchInfo).ElementInformation;
				string swName = sw.Properties["name"].Value as string;
				string swValue = sw.Properties["value"].Value as string;
				// A later switch with the same name overwrites an earlier one.
				switchValues[swName] = swValue;
			}

			foreach (var sourceInfo in sources)
			{
				var src = ((ConfigurationElement)sourceInfo).ElementInformation;
				string logsrcName = src.Properties["name"].Value as string;
				string logsrcValue = src.Properties["switchValue"].Value as string;
				string logsrcSwitchName = src.Properties["switchName"].Value as string;
				if (logsrcSwitchName == null && logsrcValue == null)
				{
					throw new Exception("invalid configuration settings");
				}
				// A source's own switchValue wins over its switchName; a switchName missing from
				// the switches makes the indexer throw KeyNotFoundException.
				if (logsrcValue == null)
				{
					logsrcValue = switchValues[logsrcSwitchName];
				}

				SourceLevels swValue;
				// Parsing ignores case, so switchValue="verbose" gives SourceLevels.Verbose; a
				// value that does not parse leaves the source out, so the caller's default
				// applies.
				if (Enum.TryParse(logsrcValue, true, out swValue))
				{
					result[logsrcName] = swValue;
				}
			}
			return result;
		}
	}
}
