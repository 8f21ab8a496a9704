/*
 * Reads and writes the RunToolOnLogon flag in a per-user ini file. An instance loads built-in
 * defaults and merges the file over them; SetRunToolOnLogon lets one writer at a time in through a
 * named mutex, builds a fresh instance inside the lock and writes the whole file back as UTF-16.
 */
using System;
using System.IO;
using System.Threading;
using IniParser;
using IniParser.Model;
using log4net;

namespace Api
{
	class VirtualPrinterSettingsSection
	{
		internal const string Global = "Global";
	}
	
	class VirtualPrinterSettingsKey
	{
		internal const string RunToolOnLogon = "RunToolOnLogon";
	}
	
	class VirtualPrinterSettings
	{
		internal static readonly string DefaultRunToolOnLogon = "No";
		
		const string MutexName = "2A48ABFB-A82A-46D6-8716-FCE552CF7A9D";
		const string SettingsFileName = "vpsettings.ini";

		static readonly ILog log = LogManager.GetLogger("VirtualPrinterSettings");

		static string FilePath;

		FileIniDataParser parser;
		IniData values;
		
		static VirtualPrinterSettings()
		{
			// Runs once before first use; the folder is created up front so later writes can
			// succeed where it did not yet exist.
			FilePath = Path.Combine(Product.UserDesktopFilesPath, SettingsFileName);

			if (!Directory.Exists(Product.UserDesktopFilesPath))
			{
				Directory.CreateDirectory(Product.UserDesktopFilesPath);
			}
		}
		
		internal VirtualPrinterSettings()
		{
			parser = new FileIniDataParser();

			// Defaults come first, so a missing file or key still yields a value.
			values = GetDefaultData();

			if (File.Exists(FilePath))
			{
				var data = parser.ReadFile(FilePath, System.Text.Encoding.Unicode);
				// Values from the file take the place of the matching defaults.
				values.Merge(data);
			}
		}
		
		internal string GetRunToolOnLogon()
		{
			var value = values[VirtualPrinterSettingsSection.Global][VirtualPrinterSettingsKey.RunToolOnLogon];
			
			// An empty entry in the file also falls back to the default.
			if(string.IsNullOrEmpty(value))
			{
				value = DefaultRunToolOnLogon;
				
				log.Debug("Issuer value is empty - default value: " + value);
			}
			
			return value;
		}
		
		internal static void SetRunToolOnLogon(string runToolOnLogon)
		{
			// An empty value is ignored and nothing is written.
			if(string.IsNullOrEmpty(runToolOnLogon))
			{
				return;
			}
			
			// A named mutex is shared between processes opening the same name, so concurrent
			// writers take turns; waiting is capped at 30 seconds.
			using (Mutex mutex = new Mutex(false, MutexName))
			{
				if (mutex.WaitOne(TimeSpan.FromSeconds(30), false))
				{
					try
					{
						// The file is re-read inside the lock, so values written by others are
						// kept.
						var setting = new VirtualPrinterSettings();
						setting.values[VirtualPrinterSettingsSection.Global][VirtualPrinterSettingsKey.RunToolOnLogon] = runToolOnLogon;
						setting.parser.WriteFile(FilePath, setting.values, System.Text.Encoding.Unicode);
					}
					catch (Exception e)
					{
						log.Error("An error occured while setting RunToolOnLogon");
						log.Error(e);
					}
					finally
					{
						mutex.ReleaseMutex();
					}
				}
				else
				{
					// On timeout the change is dropped after logging; Setting.Write still reports
					// success to its caller.
					log.Error("Failed to acquire exclusive access to the virtual printer settings file");
				}
			}
		}

		static IniData GetDefaultData()
		{
			var data = new IniData();

			data.Sections.AddSection(VirtualPrinterSettingsSection.Global);

			data[VirtualPrinterSettingsSection.Global].AddKey
			(
				VirtualPrinterSettingsKey.RunToolOnLogon,
				DefaultRunToolOnLogon
			);
			
			return data;
		}
	}
}
