using System;
using System.Collections;
using System.IO;

using EEPROMLibrary;

namespace iBurner
{
	/// <summary>
	/// Starts the script engine: ibrun {script file} [/managed]
	/// </summary>
	class Program
	{
		/// <summary>
		/// The device catalogue, loaded from DeviceLibrary.xml beside the executable.
		/// </summary>
		public static DeviceLibrary D = new DeviceLibrary();
		/// <summary>
		/// The buffer of boxed bytes that the EEPROM command creates at the device size.
		/// </summary>
		public static ArrayList B;

		static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.WriteLine("Usage: ibrun <script file> [/managed]");
				return -1;
			}
			// The day's log file goes to the current directory.
			LogManager.LogManager.SetPath(Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar);
			if (LogManager.LogManager.AreLogsSane())
			{
				LogManager.LogManager.InitLogger();
			}
			if (!D.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceLibrary.xml")))
			{
				Console.WriteLine("Cannot load DeviceLibrary.xml: " + D.LastError);
				return -1;
			}
			bool managed = args.Length > 1 && args[1].ToLower() == "/managed";
			return new CLI().Main(managed, args[0]);
		}
	}
}
