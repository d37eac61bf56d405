using System;
using System.Collections;
using System.IO;
using System.Threading;

using EEPROMLibrary;
using I2C_Programmer;
using iBurner;
using MCC.iPort;
using Membuffer;

namespace Example
{
	/// <summary>
	/// Calls the parts as a caller would, in the current directory: a buffer and its image files,
	/// the device catalogue, the programmer on the iPort stand-in, the log, and a script for ibrun.
	/// </summary>
	class Example
	{
		static NumericalDeviceDescription device;

		static void Main()
		{
			LogManager.LogManager.MessageLogged += delegate(string line) { Console.WriteLine("log> " + line); };

			// A 24C02-sized buffer: fill it, copy a part of it and take its checksums.
			ArrayList buffer = new ArrayList();
			for (int i = 0; i < 256; i++)
				buffer.Add((byte)0xFF);
			BufferActions.Fill(buffer, 0x00, "EEPROM example.");
			BufferActions.Fill(buffer, 0x10, 0x1F, new byte[] { 1, 2, 3, 4 });
			BufferActions.Fill(buffer, 0x20, 0x2F, (byte)0x55);
			BufferActions.Copy(buffer, 0x00, 0x2F, 0x80);
			Console.WriteLine("Buffer checksum 0x" + BufferActions.ComputeChecksumOld(buffer).ToString("X8") + ", CRC-16 0x" + BufferActions.ComputeChecksumCRC16(buffer).ToString("X4"));

			// Save it as Intel hex and S19.
			FileHandling.SaveFile(buffer, "example.hex", FileHandling.SupportedFileFormats.IntelHex, 0, 255, true);
			Console.WriteLine("Saved example.hex: " + FileHandling.LastError);
			FileHandling.SaveFile(buffer, "example.s19", FileHandling.SupportedFileFormats.MotorolaS19, 0, 255, true);
			Console.WriteLine("Saved example.s19: " + FileHandling.LastError);

			// Add chips to a new catalogue, merge it into the shipped one, save and list that.
			TextualDeviceDescription chip = new TextualDeviceDescription();
			chip.size_total = "512 kbit";
			chip.size_page = "128 byte";
			chip.size_address = "2 byte";
			chip.banks = "1";
			chip.byteordering = "MSB, LSB";
			chip.maxspeed = "1000 khz";
			DeviceLibrary mine = new DeviceLibrary();
			mine.AddChip("Example", "24X512", chip, false);
			mine.AddChip("Example", "24X999", chip, false);
			mine.RemoveChip("Example", "24X999");
			DeviceLibrary library = new DeviceLibrary();
			library.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceLibrary.xml"));
			library.Merge(mine, false);
			library.Save("catalogue.xml");
			Console.WriteLine("Saved catalogue.xml: " + library.LastError);
			foreach (string manufacturer in library.GetManufacturers())
				foreach (string id in library.GetChips(manufacturer))
				{
					TextualDeviceDescription t = library.GetChip_Textual(manufacturer, id);
					Console.WriteLine("  " + manufacturer + " " + id + ": " + t.size_total + ", " + t.banks + " bank(s), pages of " + t.size_page + ", " + t.maxspeed);
				}

			// Program the first 0x30 bytes into a 24C02 on the stand-in, read them back, then
			// compare with a changed buffer and continue past the mismatch.
			device = library.GetChip_Numerical("Atmel", "24C02");
			Console.WriteLine("Program: " + Run(EEPROMProgrammer.EEPROMOperation.Program, buffer));
			ArrayList read = new ArrayList(new object[256]);
			Console.WriteLine("Read: " + Run(EEPROMProgrammer.EEPROMOperation.Read, read) + ", \"" + System.Text.Encoding.ASCII.GetString((byte[])read.GetRange(0, 15).ToArray(typeof(byte))) + "\"");
			buffer[3] = (byte)'X';
			Console.WriteLine("Compare: " + Run(EEPROMProgrammer.EEPROMOperation.Compare, buffer));

			// A script for ibrun that loads the hex file and erases, programs and verifies.
			string script = "IBS 2" + Environment.NewLine
				+ ScriptAuthoring.Configure(1, 0x7E, 0xA0, iPortAFM.BaudRateValue.BAUD_115200, 3, "Atmel", "24C02")
				+ ScriptAuthoring.LoadFile("example.hex", FileHandling.SupportedFileFormats.IntelHex, 0)
				+ ScriptAuthoring.Message("Put a 24C02 in the socket and press a key.")
				+ ScriptAuthoring.Pause()
				+ ScriptAuthoring.Erase()
				+ ScriptAuthoring.Blank()
				+ ScriptAuthoring.Program(0, 0xFF, false)
				+ ScriptAuthoring.Verify()
				+ ScriptAuthoring.Beep();
			File.WriteAllText("example.ibs", script);
			Console.WriteLine("Wrote example.ibs for ibrun.");
		}

		static EEPROMProgrammer.OperationResult Run(EEPROMProgrammer.EEPROMOperation operation, ArrayList buffer)
		{
			ManualResetEvent done = new ManualResetEvent(false);
			EEPROMProgrammer P = new EEPROMProgrammer(operation.ToString(), 1, "7E", "A0", device, iPortAFM.BaudRateValue.BAUD_115200, 0, 0x2F, operation, 3, buffer);
			P.Log += delegate(EEPROMProgrammer sender, string text) { LogManager.LogManager.Log("EEPROM", text); };
			P.OperationComplete += delegate(EEPROMProgrammer sender) { done.Set(); };
			P.OperationDidNotComplete += delegate(EEPROMProgrammer sender) { done.Set(); };
			P.OperationInterrupted += delegate(EEPROMProgrammer sender, string text)
			{
				Console.WriteLine("Mismatch: " + text + " Yes.");
				sender.ContinueOperation();
			};
			P.Main();
			done.WaitOne();
			P.EndOperation();
			return P.Result;
		}
	}
}
