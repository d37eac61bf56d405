using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Runs ibrun.exe as its own process in a new temporary folder, as LogManager.InitLogger may
	/// run only once per process. Keys, when given, are typed on a terminal through script(1).
	/// </summary>
	public class Ibrun
	{
		/// <summary>
		/// Each instance gets a new folder named from a Guid, so runs never share sn.txt, images or
		/// the day's log.
		/// </summary>
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "ibrun-" + Guid.NewGuid().ToString("N"));
		public string Output;

		public Ibrun()
		{
			Directory.CreateDirectory(Dir);
		}

		public string In(string name)
		{
			return Path.Combine(Dir, name);
		}

		public int Run(string script, string keys = null, string args = "script.ibs")
		{
			File.WriteAllText(In("script.ibs"), script);
			// The command is wrapped in single quotes below, so the path and args must not contain
			// a single quote.
			string command = "mono \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ibrun.exe") + "\" " + args;
			// Without keys the command runs through sh. With keys, script -qec gives it a
			// terminal, discards the typescript to /dev/null and returns the child's exit code.
			ProcessStartInfo psi = keys == null
				? new ProcessStartInfo("sh", "-c '" + command + "'")
				: new ProcessStartInfo("script", "-qec '" + command + "' /dev/null");
			psi.WorkingDirectory = Dir;
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardInput = true;
			using (Process p = Process.Start(psi))
			{
				// Write(null) writes nothing, so a run without keys gets an empty input stream.
				p.StandardInput.Write(keys);
				p.StandardInput.Flush();
				// Output is read to the end before WaitForExit, so a full output pipe cannot block
				// the child while the test waits.
				Output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				// On Unix the exit code arrives as 0 to 255, so -1 comes back as 255; the sbyte
				// cast turns it back into -1.
				return (sbyte)p.ExitCode;
			}
		}
	}

	public class IbrunTests
	{
		/// <summary>
		/// Every script starts with the signature line "IBS" and a version; version 3 is reported
		/// as newer.
		/// </summary>
		const string Head = "IBS 2\n115.2\n*baud\n";
		const string Chip = "Atmel\n24C16\n*eeprom\n";

		static Ibrun WithImages()
		{
			Ibrun ib = new Ibrun();
			// Byte i holds (7i + i/256) mod 256, so address 0 holds 0 and address 256 holds 1,
			// which makes equal offsets in different 256-byte banks differ. The 2048 bytes fill a
			// 24C16 up to 0x7FF.
			File.WriteAllBytes(ib.In("img.bin"), Enumerable.Range(0, 2048).Select(i => (byte)(i * 7 + i / 256)).ToArray());
			// Loaded at 7FF, this 0x55 replaces img.bin's last byte, (7*2047 + 7) mod 256 = 0, so
			// the verify then fails.
			File.WriteAllBytes(ib.In("other.bin"), new byte[] { 0x55 });
			return ib;
		}

		[Fact]
		public void RunsEraseBlankProgramVerifyOnA24C16AndWritesTheDayLog()
		{
			Ibrun ib = WithImages();
			Assert.Equal(0, ib.Run(Head + "1\n*port\n7E\n*haddress\nA0\n*eaddress\n3\n*retry\n*settings\n" + Chip
				+ "img.bin\nbin\n0\n*load\n*erase\n*blank\n0\n0\n*program\n*verify\n"));
			foreach (string line in new[] { "Device Selection SUCCESSFUL [Atmel, 24C16]", "File Load SUCCESSFUL [img.bin, bin, 0x0]",
				"EEPROM Erase SUCCESSFUL", "EEPROM Blank Check SUCCESSFUL", "Program EEPROM [0x0...0x7FF]", "EEPROM Verify SUCCESSFUL", "Script Processing Complete" })
				Assert.Contains(line, ib.Output);
			string log = Directory.GetFiles(ib.Dir, "*.log").Single();
			Assert.Matches(@"^\d{8}\.log$", Path.GetFileName(log));
			string text = File.ReadAllText(log);
			Assert.Contains("- ComPort Baud Rate         BAUD_115200", text);
			// The last 16-byte write starts at 0x7F0. Its upper address bits, 0x7F0 >> 8 = 7,
			// select chip address 0xA0 + 2*7 = 0xAE.
			Assert.Contains("EEPROM     : Writing 16 bytes to 0x7F0 (in bank at AE)", text);
			// 25 is the line number of *verify in the script above, counted from the signature
			// line as 1.
			Assert.Contains("SCRIPT.25  : VERIFY: EEPROM Verify SUCCESSFUL.", text);
		}

		[Theory]
		[InlineData("img.bin\nbin\n0\n*load\n0\n0\n*program\n*blank\n", "BLANK: EEPROM Blank Check FAILURE.")]
		[InlineData("img.bin\nbin\n0\n*load\n0\n0\n*program\nother.bin\nbin\n7FF\n*load\n*verify\n", "VERIFY: EEPROM Verify FAILURE.")]
		public void MismatchAfterProgramFails(string ops, string expected)
		{
			Ibrun ib = WithImages();
			Assert.Equal(-1, ib.Run(Head + Chip + ops));
			// A blank check after programming fails because the programmed bytes are no longer
			// 0xFF.
			Assert.Contains("PROGRAM: EEPROM Program SUCCESSFUL.", ib.Output);
			Assert.Contains(expected, ib.Output);
		}

		[Fact]
		public void SilentEepromAddressFailsAfterItsRetries()
		{
			Ibrun ib = new Ibrun();
			// B0 lies outside the stub's chip addresses 0xA0 to 0xAE, so no chip answers. A retry
			// value of 2 ends at failure #2.
			Assert.Equal(-1, ib.Run(Head + "B0\n*eaddress\n2\n*retry\n" + Chip + "*erase\n"));
			Assert.Contains("ERASE: EEPROM Erase FAILURE.", ib.Output);
			string log = File.ReadAllText(Directory.GetFiles(ib.Dir, "*.log").Single());
			Assert.Contains("Slave is not responding.", log);
			Assert.Contains("This is failure #2.", log);
			Assert.Contains("Giving up.", log);
		}

		[Theory]
		[InlineData("IBX 2\n", "Invalid iBurner Script File Signature \"IBX 2\".")]
		[InlineData("IBS 3\n", "An updated iBurner script has been detected [Version 3].")]
		[InlineData("IBS 2\n7F\n*haddress\n", "HADDRESS: ERROR - Invalid iPort Slave Address [0x7F] Not Even (02, 04, ..., FE).")]
		[InlineData("IBS 2\n100\n*eaddress\n", "EADDRESS: ERROR - Invalid EEPROM Slave Address [0x100] Out Of Range (02...FE).")]
		[InlineData("IBS 2\n19200\n*baud\n", "BAUD: ERROR - Invalid Baud Rate Argument Value [19200] (19.2, 57.6, 115.2).")]
		[InlineData("IBS 2\n-1\n*retry\n", "RETRY: ERROR - Run-Time Exception Detected, Check Command Argument(s).")]
		[InlineData("IBS 2\n*fly\n", "SCRIPT: ERROR - Unrecognized Script Command \"*fly\"")]
		[InlineData("IBS 2\nAtmel\n24C99\n*eeprom\n", "EEPROM: ERROR - EEPROM Library Definition Not Found [Atmel, 24C99].")]
		[InlineData("IBS 2\n*erase\n", "ERASE: ERROR - EEPROM Configuration Operation Missing.")]
		[InlineData("IBS 2\nAtmel\n24C02\n*eeprom\n0\n100\n*program\n", "PROGRAM: ERROR - Invalid Stop Address [Stop 0x100 > Max 0xFF].")]
		public void ScriptErrorsAbortWithMinusOne(string script, string expected)
		{
			Ibrun ib = new Ibrun();
			Assert.Equal(-1, ib.Run(script));
			Assert.Contains(expected, ib.Output);
			Assert.Contains("Script Processing ***ABORTED***", ib.Output);
		}

		[Theory]
		[InlineData("none.bin", null, "bin", "File Not Found.")]
		[InlineData("big.bin", "0123456789", "bin", "File Exceeds Buffer Size.")]
		[InlineData("a.hex", ":0400000001020304F3\n:00000001FF\n", "hex", "Invalid File Checksum Detected.")]
		[InlineData("a.hex", ":0400000001020304F2\n", "hex", "Incomplete File Record Found.")]
		[InlineData("a.hex", ":zz\n", "hex", "Invalid File Record Found.")]
		[InlineData("a.s19", "S107000001020304EE\nS107000201020304EC\nS9030000FC\n", "s19", "Overlapping File Record Found.")]
		[InlineData("a.elf", "", "elf", "Invalid File Format Argument.")]
		public void LoadReportsEachFileError(string file, string content, string format, string expected)
		{
			Ibrun ib = new Ibrun();
			if (content != null)
				File.WriteAllText(ib.In(file), content);
			// On a 256-byte 24C02, a load at F8 has room for only 8 bytes, so the 10-byte file
			// would end at 0x101.
			Assert.Equal(-1, ib.Run("IBS 2\nAtmel\n24C02\n*eeprom\n" + file + "\n" + format + "\nF8\n*load\n"));
			Assert.Contains("LOAD: ERROR - " + expected, ib.Output);
		}

		[Fact]
		public void ProgramWithSerialNumberStampsProgramsAndAdvancesSnTxt()
		{
			Ibrun ib = new Ibrun();
			// The file holds number 123, buffer address 1F0 and size 6, so the stamp is "000123".
			File.WriteAllText(ib.In("sn.txt"), "000123\n1F0\n6\n");
			byte[] stamped = Enumerable.Repeat((byte)0xFF, 2048).ToArray();
			Encoding.ASCII.GetBytes("000123").CopyTo(stamped, 0x1F0);
			File.WriteAllBytes(ib.In("stamped.bin"), stamped);
			Assert.Equal(0, ib.Run(Head + Chip + "0\n0\n*programwsn\nstamped.bin\nbin\n0\n*load\n*verify\n"));
			Assert.Contains("PROGRAMWSN: Writing serial number [000123] to Buffer at [0x1F0]", ib.Output);
			Assert.Contains("VERIFY: EEPROM Verify SUCCESSFUL.", ib.Output);
			// A successful run stores the next number back, with the same address and size.
			Assert.Equal(new[] { "000124", "1F0", "6" }, File.ReadAllLines(ib.In("sn.txt")));
		}

		[Fact]
		public void ProgramWithSerialNumberAbortsWithoutSnTxt()
		{
			Ibrun ib = new Ibrun();
			Assert.Equal(-1, ib.Run(Head + Chip + "0\n0\n*programwsn\n"));
			Assert.Contains("PROGRAMWSN: ERROR - Serial Number File Read FAILURE [sn.txt].", ib.Output);
			// A failed read must leave no sn.txt behind.
			Assert.False(File.Exists(ib.In("sn.txt")));
		}

		[Fact]
		public void MessageQuitAndPauseTakeTheConsoleAndEscapeAborts()
		{
			Ibrun ib = new Ibrun();
			Assert.Equal(-1, ib.Run("IBS 2\nfirst\nleft over\n*quit\n*msg\n*beep\n*pause\n*pause\nnot reached\n*msg\n", "x\x1b\x1b"));
			Assert.Contains("MSG: first", ib.Output);
			Assert.Contains("PAUSE: Script Continued By User.", ib.Output);
			Assert.Contains("PAUSE: Script Aborted By User.", ib.Output);
			// The second pause is aborted with Escape, so the message after it never prints.
			Assert.DoesNotContain("not reached", ib.Output);
		}

		[Fact]
		public void ManagedModeLetsANewerScriptGoOnAtAKey()
		{
			Ibrun ib = new Ibrun();
			// In managed mode a newer script version waits for a key instead of aborting, and then
			// runs.
			Assert.Equal(0, ib.Run("IBS 3\nhello\n*msg\n", "xx", "script.ibs /managed"));
			Assert.Contains("Managed Mode: (MANAGED)", ib.Output);
			Assert.Contains("Script Continued By User.", ib.Output);
			Assert.Contains("MSG: hello", ib.Output);
		}

		[Fact]
		public void WithoutAScriptPrintsUsage()
		{
			Ibrun ib = new Ibrun();
			// With empty args the command ends in a space with no argument, so Main sees no
			// arguments.
			Assert.Equal(-1, ib.Run("", null, ""));
			Assert.Contains("Usage: ibrun <script file> [/managed]", ib.Output);
		}
	}
}
