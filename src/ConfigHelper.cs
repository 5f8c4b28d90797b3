/*
 * Resolves runtime configuration for the add-in. The environment name kept in the application
 * settings picks one of four fixed tables of service hosts and auth identifiers, and GetSetting
 * looks a key up in that table. The internal setters write the environment, the debug flag and the
 * window state back to the settings, saving after each change. The class also builds version
 * strings, chooses a folder for debug file exports and turns arbitrary names into usable file
 * names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Finch
{
	public static class ConfigHelper
	{
		/// <summary>
		/// Marked volatile so a write on one thread is seen by reads on other threads without a
		/// lock.
		/// </summary>
		public static volatile bool AssumeSuperUser = false;

		/// <summary>
		/// Each of the four tables holds the same six keys. A key added to only some of them makes
		/// GetSetting throw "Unknown setting" in the other environments.
		/// </summary>
		private static readonly IDictionary<string, string> developmentSettings = new Dictionary<string, string>
		{
			{ "ApiBaseUrl", "api-dev.designtool.example" },
			{ "AppBaseUrl", "app-dev.designtool.example" },
			{ "AuthBaseUrl", "auth-dev.designtool.example" },
			{ "AuthUserPoolId", "<AUTH_USER_POOL_ID_DEVELOPMENT>" },
			{ "AuthClientId", "<AUTH_CLIENT_ID_DEVELOPMENT>" },
			{ "SegmentWriteKey", "<SEGMENT_WRITE_KEY>" }
		};

		private static readonly IDictionary<string, string> productionSettings = new Dictionary<string, string>
		{
			{ "ApiBaseUrl", "api.designtool.example" },
			{ "AppBaseUrl", "app.designtool.example" },
			{ "AuthBaseUrl", "auth.designtool.example" },
			{ "AuthUserPoolId", "<AUTH_USER_POOL_ID_PRODUCTION>" },
			{ "AuthClientId", "<AUTH_CLIENT_ID_PRODUCTION>" },
			{ "SegmentWriteKey", "<SEGMENT_WRITE_KEY>" }
		};

		private static readonly IDictionary<string, string> unstableSettings = new Dictionary<string, string>
		{
			{ "ApiBaseUrl", "api-unstable.designtool.example" },
			{ "AppBaseUrl", "app-unstable.designtool.example" },
			{ "AuthBaseUrl", "auth-unstable.designtool.example" },
			{ "AuthUserPoolId", "<AUTH_USER_POOL_ID_UNSTABLE>" },
			{ "AuthClientId", "<AUTH_CLIENT_ID_UNSTABLE>" },
			{ "SegmentWriteKey", "<SEGMENT_WRITE_KEY>" }
		};

		// The server stand-in (stubs/FinchServer) on this machine.
		private static readonly IDictionary<string, string> localSettings = new Dictionary<string, string>
		{
			{ "ApiBaseUrl", "localhost:5443" },
			{ "AppBaseUrl", "localhost:5443" },
			{ "AuthBaseUrl", "localhost:5443" },
			{ "AuthUserPoolId", "local" },
			{ "AuthClientId", "finch-local" },
			{ "SegmentWriteKey", "local" }
		};

		public static string GetEnvironmentName()
		{
			// Read on every GetSetting call, so a SetEnvironmentName takes effect at the next
			// lookup.
			return Properties.Settings.Default.Environment;
		}

		public static string GetSetting(string settingName)
		{
			var environment = GetEnvironmentName();
			IDictionary<string, string> settings;

			// The environment name must match one of these four strings exactly (case-sensitive);
			// any other value, including null or empty, throws rather than falling back to a
			// default.
			switch(environment)
			{
				case "development":
					settings = developmentSettings;
					break;
				case "production":
					settings = productionSettings;
					break;
				case "unstable":
					settings = unstableSettings;
					break;
				case "local":
					settings = localSettings;
					break;
				default:
					throw new Exception("Unknown environment: " + environment);
			}

			// Keys use the default case-sensitive comparer, so "apibaseurl" misses and throws.
			if(settings.TryGetValue(settingName, out var setting))
				return setting;

			throw new Exception("Unknown setting: " + settingName);
		}

		internal static void SetEnvironmentName(string environment)
		{
			// No check is made against the four known names, so any other value makes every later
			// GetSetting throw.
			Properties.Settings.Default.Environment = environment;
			Properties.Settings.Default.Save();
		}

		internal static void SetDebug(bool debug)
		{
			Properties.Settings.Default.Debug = debug;
			Properties.Settings.Default.Save();
		}

		internal static void SetFinchWindowOpen(bool open)
		{
			Properties.Settings.Default.FinchWindowOpen = open;
			Properties.Settings.Default.Save();
		}

		/// <summary>
		/// With the value below this reads "Version 0.1.99".
		/// </summary>
		public static string Version => "Version " + GetPluginVersion();
		public static string LatestVersion { get; set; }

		internal static string GetPluginVersion()
		{
			return "0.1.99";
		}

		internal static string GetRevitVersion()
		{
			return FinchAddin.revitVersion;
		}

		/// <summary>
		/// Directory for debug file exports.
		/// </summary>
		public static string GetDebugOutputDir()
		{
			// Sources are tried in this order: the FINCH_DEBUG_DIR variable, a json folder near
			// the assembly, a fixed folder under the user profile, and a finch_debug folder in the
			// temp directory. Only the middle two must already exist to be chosen.
			var envDir = Environment.GetEnvironmentVariable("FINCH_DEBUG_DIR");
			string outDir = null;
			if (!string.IsNullOrEmpty(envDir))
			{
				outDir = envDir;
			}
			else
			{
				var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				if (assemblyDir != null)
				{
					// Goes three levels up from the assembly folder. For example,
					// "C:\work\plugin\bin\Debug\net48" gives "C:\work\plugin\json".
					var fromAssembly = Path.GetFullPath(Path.Combine(assemblyDir, "..", "..", "..", "json"));
					if (Directory.Exists(fromAssembly))
						outDir = fromAssembly;
				}
				if (outDir == null)
				{
					var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
					if (!string.IsNullOrEmpty(userProfile))
					{
						var preferred = Path.Combine(userProfile, "source", "repos", "fendavan", "finch-revit-plugin", "json");
						if (Directory.Exists(preferred))
							outDir = preferred;
					}
				}
				if (outDir == null)
				{
					outDir = Path.Combine(Path.GetTempPath(), "finch_debug");
				}
			}
			try
			{
				// CreateDirectory does nothing when the folder exists. Failures are swallowed, so
				// the path is returned even when it could not be created.
				Directory.CreateDirectory(outDir);
			}
			catch { }
			return outDir;
		}

		/// <summary>
		/// Sanitize a string for use as a filename: replace invalid path chars with "_", limit length.
		/// </summary>
		public static string SanitizeFileName(string name)
		{
			// Null or empty input never reaches the loop and gets a fixed name.
			if (string.IsNullOrEmpty(name)) return "unnamed";
			var invalid = Path.GetInvalidFileNameChars();
			var sb = new StringBuilder(name.Length);
			foreach (var c in name)
			{
				// Each invalid character is replaced one for one. On Windows, for example, "a/b:c"
				// becomes "a_b_c".
				sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
			}
			// Trimming happens before the cut, so a whitespace-only name ends up empty and becomes
			// "unnamed" below. A name cut at 120 characters can still end in a space.
			var s = sb.ToString().Trim();
			if (s.Length > 120) s = s.Substring(0, 120);
			return s.Length > 0 ? s : "unnamed";
		}
	}
}
