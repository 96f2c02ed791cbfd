using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace DRAVEVIO.TELRINIA.ABInstaller.Logging
{
	/// <summary>
	/// Provides the per user configuration for log levels in log sources.
	/// </summary>
	public class LogSourcesUserConfig
	{
		/// <summary>
		/// Per-user log levels kept in an XML file beside the executable, loaded lazily and saved
		/// on demand.
		/// </summary>
		private static bool _isDirty = false;
		private static Dictionary<string, SourceLevels> _config;
		private static Dictionary<string, SourceLevels> Config
		{
			get
			{
				if (_config == null)
				{
					// Assigned before Load, because Load reads Config and would otherwise recurse.
					_config = new Dictionary<string, SourceLevels>();
					Load();
				}
				return _config;
			}
		}

		private static string FilePath
		{
			get
			{
				// Next to the executable, so writing may need rights to the install folder.
				return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), @"LogSources.user.config");
			}
		}

		/// <summary>
		/// Per User configuration data has been changed after the last load.
		/// </summary>
		/// <remarks>
		/// After calling load this value will be set to false.
		/// Every call of SetLevel may set this value to true.
		/// </remarks>
		public static bool IsDirty
		{
			get { return _isDirty; }
		}

		/// <summary>
		/// Saves the current settings in the user specific file.
		/// </summary>
		public static void Save()
		{
			LogSourceConfigList list = new LogSourceConfigList();
			// Sorted by name so saved files are stable between runs.
			foreach (var logSourceName in Config.Keys.OrderBy(x => x))
			{
				LogSourceConfig current = new LogSourceConfig()
				{
					Name = logSourceName,
					Type = "System.Diagnostics.SourceSwitch",
					Level = Config[logSourceName].ToString().ToLower()
				};
				list.Add(current);
			}
			// SaveToXml returns null on failure; WriteAllText then writes an empty file.
			var data = XmlHelper.SaveToXml<LogSourceConfigList>(list);
			File.WriteAllText(FilePath, data, Encoding.UTF8);
			_isDirty = false;
		}

		/// <summary>
		/// Clears the current settings.
		/// </summary>
		public static void Clear()
		{
			// Does not set the dirty flag and does not touch the file until Save.
			Config.Clear();
		}

		/// <summary>
		/// Loades the users log behavior settings.
		/// </summary>
		private static void Load()
		{
			// initialize first
			Config.Clear();

			if (File.Exists(FilePath))
			{
				// Unreadable or malformed XML yields null and leaves no user overrides.
				LogSourceConfigList result = XmlHelper.LoadFromXml<LogSourceConfigList>(File.ReadAllText(FilePath));

				if (result != null)
				{
					foreach (var item in result)
					{
						SourceLevels swValue;
						// Unparsable levels are skipped; a repeated name keeps the last entry.
						if (Enum.TryParse(item.Level, true, out swValue))
						{
							Config[item.Name] = swValue;
						}
					}
				}
			}

			_isDirty = false;
		}

		private class XmlHelper
		{
			internal static T LoadFromXml<T>(string data) where T : class
			{
				try
				{
					using (StringReader sr = new StringReader(data))
					using (XmlReader reader = XmlReader.Create(sr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
					{
						var serializer = new XmlSerializer(typeof(T));
						return serializer.Deserialize(reader) as T;
					}
				}
				catch (Exception)
				{
					// Any failure becomes null so a bad file only removes user overrides.
					return null;
				}
			}

			internal static string SaveToXml<T>(T obj) where T : class
			{
				try
				{
					using (var sb = new StringWriter())
					{
						XmlSerializer serializer = new XmlSerializer(typeof(T));
						serializer.Serialize(sb, obj);
						sb.Flush();
						return sb.ToString();
					}
				}
				catch (Exception)
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Root element name for the XML.
		/// </summary>
		[XmlRoot("sources")]
		public class LogSourceConfigList : List<LogSourceConfig>
		{
			public LogSourceConfigList()
			{
			}

			public LogSourceConfigList(IEnumerable<LogSourceConfig> list)
								: base(list)
			{
			}
		}

		[XmlType(TypeName = "source")]
		public class LogSourceConfig
		{
			[XmlAttribute("name")]
			public string Name { get; set; }
			[XmlAttribute("switchName")]
			public string Level { get; set; }
			[XmlAttribute("switchType")]
			public string Type { get; set; }
		}

		/// <summary>
		/// Reads the current log level from the user specific log configuration.
		/// </summary>
		/// <param name="logSourceName">Name of the log source.</param>
		/// <param name="defaultLevel">The default level.</param>
		/// <returns></returns>
		public static SourceLevels GetLevel(string logSourceName, SourceLevels defaultLevel = SourceLevels.Warning)
		{
			return (Config.ContainsKey(logSourceName) ? Config[logSourceName] : defaultLevel);
		}

		/// <summary>
		/// Sets the user specific log level for a log source.
		/// </summary>
		/// <param name="logSourceName">Name of the log source.</param>
		/// <param name="level">The log level.</param>
		public static void SetLevel(string logSourceName, SourceLevels level)
		{
			// Changes memory only; call Save to persist. Sources already created keep their level.
			Config[logSourceName] = level;
			_isDirty = true;
		}
	}
}
