/*
 * Saves the system's Teredo, 6to4 and ISATAP tunneling states, applies a fixed base configuration,
 * and later puts the saved states back. BuildConfig runs three query commands in parallel and
 * parses each output into a TunnelStateInfo. LoadDefaultConfig then writes that state as JSON to
 * the app data folder before applying config_base. Restore reads the state from memory or from
 * that file, applies it, and deletes the file. Shared state is read and changed only under
 * thread_lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Calmedor.Common;
using ProcessCommands;
using TunnelStates;

namespace vpnlib.Network
{
	public static class IPv6Tunneling
	{
		private static readonly Logger logger;
		/// <summary>
		/// Holds the same value for all three settings, the first entry of each allowed-values
		/// list.
		/// </summary>
		private static readonly TunnelStateInfo config_base;
		/// <summary>
		/// Holds the saved state waiting to be restored; it is non-null only between a successful
		/// save and the next Restore.
		/// </summary>
		private static TunnelStateInfo config_current;

		/// <summary>
		/// Allowed values per setting, used both to accept parsed query output and to filter values
		/// before any set command runs.
		/// </summary>
		private static readonly string[] teredo_values;
		private static readonly string[] six_to_four_values;
		private static readonly string[] isatap_values;

		static IPv6Tunneling()
		{
			logger = new Logger(GetResourceString(8110), GetResourceString(98));

			config_base = new TunnelStateInfo();
			config_base.TeredoType = GetResourceString(8140);
			config_base.SixToFourServiceState = GetResourceString(8140);
			config_base.IsatapState = GetResourceString(8140);

			teredo_values = new[] { GetResourceString(8140), GetResourceString(8160), GetResourceString(8176), GetResourceString(8212), GetResourceString(8244), GetResourceString(8260) };
			six_to_four_values = new[] { GetResourceString(8140), GetResourceString(8278), GetResourceString(8260) };
			isatap_values = new[] { GetResourceString(8140), GetResourceString(8278), GetResourceString(8260) };
		}

		private static readonly object thread_lock = new object();

		internal static void LoadDefaultConfig()
		{
			if (!OSVersionHelper.IsWindowsXPOrGreater) return;

			// Restore runs first so a state file left from an earlier call is applied before
			// capture; otherwise the capture would record the base values as originals.
			Restore();

			lock (thread_lock)
			{
				config_current = BuildConfig();
				if (config_current == null)
				{
					logger.Warn(GetResourceString(7564));
					return;
				}

				// If the file cannot be written, nothing is applied, so the system is not changed
				// without a record to restore from.
				try
				{
					JsonHelpers.SerializeToFile(config_current, ResolveConfigPath());
				}
				catch (Exception)
				{
					config_current = null;
					logger.Warn(GetResourceString(7670));
					return;
				}

				logger.Info(GetResourceString(7778));
				ApplyConfig(config_base);
			}
		}

		public static void Restore()
		{
			if (!OSVersionHelper.IsWindowsXPOrGreater) return;
			if (Configuration.AppDataFolder == null) return;

			lock (thread_lock)
			{
				string settings_file = ResolveConfigPath();
				// An in-memory copy takes precedence; the file is read only when memory holds
				// nothing.
				if ((config_current == null) && (File.Exists(settings_file)))
				{
					try
					{
						config_current = JsonHelpers.DeserializeFromFile<TunnelStateInfo>(settings_file);
					}
					catch (Exception)
					{
						// ignoring
						config_current = null;
					}
				}

				// After applying, memory and file are both cleared, so a second Restore does
				// nothing. A file that failed to deserialize is left in place.
				if (config_current != null)
				{
					logger.Info(GetResourceString(7810) + config_current);
					ApplyConfig(config_current);
					config_current = null;

					IOTools.SafeDelete(settings_file);
				}
			}
		}

		/// <summary>
		/// Runs the three set commands in parallel; a setting whose value is null or not in its
		/// list is skipped without error. Task failures are logged as one warning with the
		/// innermost message and are not rethrown.
		/// </summary>
		private static void ApplyConfig(TunnelStateInfo config)
		{
			if (config == null)
			{
				throw new ArgumentNullException(GetResourceString(7846));
			}

			Task teredo = Task.Factory.StartNew(() =>
			{
				if (teredo_values.Contains(config.TeredoType))
					CommandRunner.RunAndCollectOutput(string.Format(GetResourceString(14046), config.TeredoType));
			});

			Task sixToFour = Task.Factory.StartNew(() =>
			{
				if (six_to_four_values.Contains(config.SixToFourServiceState))
					CommandRunner.RunAndCollectOutput(string.Format(GetResourceString(14108), config.SixToFourServiceState));
			});

			Task isatap = Task.Factory.StartNew(() =>
			{
				if (isatap_values.Contains(config.IsatapState))
					CommandRunner.RunAndCollectOutput(string.Format(GetResourceString(14178), config.IsatapState));
			});

			try
			{
				Task.WaitAll(teredo, sixToFour, isatap);
			}
			catch (AggregateException ex)
			{
				logger.Warn(GetResourceString(7862), ex.GetBaseException().Message);
			}
		}

		/// <summary>
		/// Queries the three settings in parallel. Any setting that cannot be parsed makes the
		/// whole result null, so a partial state is never saved. Unrecognized non-empty output is
		/// also logged and queued to the Sentry logger.
		/// </summary>
		internal static TunnelStateInfo BuildConfig()
		{
			if (!OSVersionHelper.IsWindowsXPOrGreater)
			{
				throw new NotSupportedException(GetResourceString(7938));
			}

			var issues = false;
			var output = new TunnelStateInfo();
			{
				var teredo = Task.Factory.StartNew(() =>
				{
					var teredoOutput = CommandRunner.RunAndCollectOutput(GetResourceString(14252));
					output.TeredoType = ParseConfigLines(teredoOutput, teredo_values);

					if (output.TeredoType == null)
					{
						issues = true;
						if (!string.IsNullOrWhiteSpace(teredoOutput))
						{
							var log = GetResourceString(14308) + teredoOutput;
							logger.Error(log);
							SentryLogger.Me.EnqueueLogEntry(new ComLib.LogEntry
							{
								Message = log,
								Level = ComLib.LogLevel.Info
							});
						}
					}
				});

				var sixToFour = Task.Factory.StartNew(() =>
				{
					var sixToFourOutput = CommandRunner.RunAndCollectOutput(GetResourceString(14378));
					output.SixToFourServiceState = ParseConfigLines(sixToFourOutput, six_to_four_values);

					if (output.SixToFourServiceState == null)
					{
						issues = true;
						if (!string.IsNullOrWhiteSpace(sixToFourOutput))
						{
							var log = GetResourceString(14442) + sixToFourOutput;
							logger.Error(log);
							SentryLogger.Me.EnqueueLogEntry(new ComLib.LogEntry
							{
								Message = log,
								Level = ComLib.LogLevel.Info
							});
						}
					}
				});

				var isatap = Task.Factory.StartNew(() =>
				{
					var isatapOutput = CommandRunner.RunAndCollectOutput(GetResourceString(14526));
					output.IsatapState = ParseConfigLines(isatapOutput, isatap_values);

					if (output.IsatapState == null)
					{
						issues = true;
						if (!string.IsNullOrWhiteSpace(isatapOutput))
						{
							var log = GetResourceString(14594) + isatapOutput;
							logger.Error(log);
							SentryLogger.Me.EnqueueLogEntry(new ComLib.LogEntry
							{
								Message = log,
								Level = ComLib.LogLevel.Info
							});
						}
					}
				});

				try
				{
					Task.WaitAll(teredo, sixToFour, isatap);
				}
				catch (AggregateException ex)
				{
					logger.Warn(GetResourceString(7988), ex.GetBaseException().Message);
					issues = true;
				}

				// Null is returned instead of the partly filled output.
				if (issues) return null;
			}

			return output;
		}

		/// <summary>
		/// Finds the first "name : value" line whose value is one of the allowed values
		/// </summary>
		/// <param name="data">Output of a command</param>
		/// <param name="values">The allowed values</param>
		/// <returns>The matching value if it exists - null otherwise</returns>
		internal static string ParseConfigLines(string data, string[] values)
		{
			using (var reader = new StringReader(data))
			{
				while (reader.Peek() != -1)
				{
					var line = reader.ReadLine();
					// A line such as "Name : Value more" gives two trimmed parts. A line with no
					// colon or with two or more colons gives another count and is skipped.
					var split = line.Split(new[] { ':' }).Select(x => x.Trim()).ToArray();
					if (split.Length != 2) continue;

					// Only the first piece of the value part, cut at the separator string, is
					// compared. An empty value part yields "".
					var key = (split[1].Split(new[] { GetResourceString(4976) }, StringSplitOptions.RemoveEmptyEntries).DefaultIfEmpty("").First());

					if (string.IsNullOrWhiteSpace(line)) continue;
					if (!(values.Contains(key))) continue;

					return key;
				}
			}

			return null;
		}

		internal static string ResolveConfigPath()
		{
			// Both saving and restoring use this one path, so the two stay paired.
			return Path.Combine(Configuration.AppDataFolder, GetResourceString(8064));
		}

		private static string GetResourceString(int id)
		{
			return ResourceHost.ResourceStrings.GetString(id);
		}
	}
}
