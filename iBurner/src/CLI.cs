/*
 * Runs a line-based EEPROM programming script from the console against an iPort I2C host adapter.
 * Main checks the header line and then reads the rest. Plain lines are pushed onto the shared
 * stack S as arguments, and lines starting with an asterisk are commands that Operate carries out
 * by popping those arguments newest first. EEPROM selects a device and fills the shared buffer
 * Program.B, which LOAD and the hardware commands require. Each hardware command runs an
 * EEPROMProgrammer on a worker thread whose result handlers push a bool onto S and clear
 * Operating.
 */
using System;
using System.IO;
using System.Threading;
using System.Resources;
using System.Drawing;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using I2C_Programmer;
using MCC.iPort;

using Membuffer;
using EEPROMLibrary;

using LogManager;

namespace iBurner
{
	/// <summary>
	/// Keeps the connection settings, the selected device and the argument stack for one script
	/// run. Main creates S and SNF, so it must run before Operate or any result handler touches
	/// them.
	/// </summary>
	class CLI
	{		
		/// <summary>
		/// Connection defaults used until the script overrides them. The two addresses are held as
		/// upper-case hex text with no prefix, in the form HADDRESS and EADDRESS store them, and
		/// are passed to EEPROMProgrammer as strings.
		/// </summary>
		int port = 1;
		string host_adapter_address = "7E";
		string eeprom_base_address = "A0";
		iPortAFM.BaudRateValue serial_link_speed = iPortAFM.BaudRateValue.BAUD_19200; // default
		/// <summary>
		/// Retries per I2C data frame, passed to every programmer run. RETRY accepts zero and any
		/// positive value that fits an int.
		/// </summary>
		int retry = 5;
		/// <summary>
		/// Null until an EEPROM command succeeds. The hardware commands and the 0,0 full-range case
		/// of PROGRAM read it, so they are gated by operations_unlocked.
		/// </summary>
		private NumericalDeviceDescription eeprom;
		
		/// <summary>
		/// Mixed stack: it holds pending script arguments as strings and operation results as
		/// bools, which the result handlers push. A hardware command pops the top entry as its
		/// result.
		/// </summary>
		System.Collections.Stack S;
		/// <summary>
		/// The script thread sets this true just before starting a worker. Only the three result
		/// handlers set it false, and that is what ends the polling loop.
		/// </summary>
		bool Operating;
		/// <summary>
		/// In managed mode the console waits for a key before closing, so the operator can read the
		/// outcome. In unmanaged mode the process exits at once, and a newer script version aborts
		/// instead of prompting.
		/// </summary>
		bool ManagedMode;
		/// <summary>
		/// Set only after PROGRAMWSN stamps the buffer. The completion handler then advances and
		/// saves the serial number after a successful run, and every outcome handler clears it.
		/// </summary>
		bool writeSN = false;
		/// <summary>
		/// Serial number source for PROGRAMWSN. Read loads it before stamping the buffer; Increment
		/// and Write advance it only after a successful programming run.
		/// </summary>
		SerialNumberFile SNF;
		/// <summary>
		/// Becomes true once EEPROM has built the buffer and is never reset. LOAD, ERASE, BLANK,
		/// VERIFY, PROGRAM and PROGRAMWSN all refuse to run while it is false.
		/// </summary>
		bool operations_unlocked = false;
		
		public CLI ()
		{
		}
		
		/// <summary>
		/// Returns 0 when the script reached its end with no failed command. It returns -1 on an
		/// unreadable file, a bad header, a declined newer version, a read error or any failed
		/// command.
		/// </summary>
		public int Main (bool managed, String filename) {
			SNF = new SerialNumberFile();
			String operation;
			bool AbortScript = false;
			
			ManagedMode = managed;
			
			// Sign on Script Engine
			operation = "iBurner V3.0 Script Engine";
			// Each banner line goes both to the console and to the log under the SCRIPT channel,
			// which is the pattern followed throughout.
			Console.WriteLine(operation);
			LogManager.LogManager.Log("SCRIPT", operation);
			operation = "Copyright(c) 2010 GALSAREN (Example Devices Inc.)";
			Console.WriteLine(operation);
			LogManager.LogManager.Log("SCRIPT", operation);
			operation = "Goto www.eeprom-tools.example";
			Console.WriteLine(operation);
			LogManager.LogManager.Log("SCRIPT", operation);
			operation = "Script File: [" + filename + "]";
			Console.WriteLine(operation);
			LogManager.LogManager.Log("SCRIPT", operation);
			operation = "Managed Mode: " + (ManagedMode ? "(MANAGED)" : "(UNMANAGED)");
			Console.WriteLine(operation);
			LogManager.LogManager.Log("SCRIPT", operation);
	
			// Open Input Script File
			TextReader tr = null;
			// A missing or unopenable file ends the run before any command executes. In managed
			// mode the window waits for a key so the message stays visible.
			try{
				tr = File.OpenText(filename);
			}
			catch{
				operation = "Cannot Open iBurner Script File.";
				Console.WriteLine(operation);
				LogManager.LogManager.Log("SCRIPT", operation);
				DateTime t2 = DateTime.Now;
				// The "F" format with the invariant culture prints the full date and time in a
				// fixed English pattern, whatever the machine's locale.
				operation = "Script Processing ***ABORTED*** (" + t2.ToString("F", DateTimeFormatInfo.InvariantInfo) + ")";
				Console.WriteLine(operation);
				LogManager.LogManager.Log("SCRIPT", operation);
				Console.Beep();
				if (ManagedMode) {
					Console.WriteLine("Press any key to terminate.");
					Console.ReadKey(true);
				}
				operation = "";
				Console.WriteLine(operation);
				LogManager.LogManager.Log("SCRIPT", operation);
				return -1;
			}
			
			// Verify File signature
			string line = "";
			// The version stays 0 when the first line is null, has nothing after the
			// four-character prefix, or has no decimal integer there, because those exceptions are
			// swallowed. For example, "IBS 2" gives 2, while "IBS", "IBS " and "IBS x" all give 0.
			int version = 0;
			try{
				line = tr.ReadLine();
				// Substring(4) drops the "IBS " prefix and Convert.ToInt32 reads the rest as
				// decimal. A null line throws here and is caught, leaving the version at 0.
				version = Convert.ToInt32(line.Substring(4)); 
			}
			catch {
			}
			// The header must start with "IBS " and carry a version other than zero. An empty file
			// leaves line null, which shows as an empty pair of quotes in the message.
			if (line == null || !line.StartsWith("IBS ") || version == 0) {
				tr.Close();
				operation = "Invalid iBurner Script File Signature \"" + line + "\".";
				Console.WriteLine(operation);
				LogManager.LogManager.Log("SCRIPT", operation);
				DateTime t2 = DateTime.Now;
				operation = "Script Processing ***ABORTED*** (" + t2.ToString("F", DateTimeFormatInfo.InvariantInfo) + ")";
				Console.WriteLine(operation);
				LogManager.LogManager.Log("SCRIPT", operation);
				Console.Beep();
				if (ManagedMode) {
					Console.WriteLine("Press any key to terminate.");
					Console.ReadKey(true);
				}
				operation = "";
				Console.WriteLine(operation);
				LogManager.LogManager.Log("SCRIPT", operation);
				return -1;
			}
			
			// Verify Script Engine is sufficient
			if (version > 2) {
				operation = "An updated iBurner script has been detected [Version " + version + "].";
				Console.WriteLine(operation);
				LogManager.LogManager.Log("SCRIPT", operation);
				operation = "For best performance, GALSAREN recommends upgrading to the latest iBurner release.";
				Console.WriteLine(operation);
				LogManager.LogManager.Log("SCRIPT", operation);
				operation = "Goto www.eeprom-tools.example for more information.";
				Console.WriteLine(operation);
				LogManager.LogManager.Log("SCRIPT", operation);
				Console.Beep();
			if (!ManagedMode) {
					tr.Close();
					DateTime t2 = DateTime.Now;
					operation = "Script Processing ***ABORTED*** (" + t2.ToString("F", DateTimeFormatInfo.InvariantInfo) + ")";
					Console.WriteLine(operation);
					LogManager.LogManager.Log("SCRIPT", operation);
					operation = "";
					Console.WriteLine(operation);
					LogManager.LogManager.Log("SCRIPT", operation);
					return -1;
				}
				operation = "Press any key to Continue, ESCape to Quit.";
				Console.WriteLine(operation);
				LogManager.LogManager.Log("SCRIPT.", operation);
				// The key is read with interception on, so it is not echoed to the console.
				ConsoleKeyInfo ki = Console.ReadKey(true);
				if (ki.Key == ConsoleKey.Escape) {
					tr.Close();
					operation = "Script Aborted By User.";
					Console.WriteLine(operation);
					LogManager.LogManager.Log("SCRIPT.", operation);
					DateTime t2 = DateTime.Now;
					operation = "Script Processing ***ABORTED*** (" + t2.ToString("F", DateTimeFormatInfo.InvariantInfo) + ")";
					Console.WriteLine(operation);
					LogManager.LogManager.Log("SCRIPT", operation);
					operation = "";
					Console.WriteLine(operation);
					LogManager.LogManager.Log("SCRIPT", operation);
					return -1;
				}
				operation = "Script Continued By User.";
				Console.WriteLine(operation);
				LogManager.LogManager.Log("SCRIPT.", operation);
			}
			
			// Account for Script Run-Time
			DateTime st1 = DateTime.Now;
			operation = "Script Processing Start (" + st1.ToString("F", DateTimeFormatInfo.InvariantInfo) + ")";
			Console.WriteLine(operation);
			LogManager.LogManager.Log("SCRIPT", operation);
			
			// Read Script Commands and Operate
			S = new System.Collections.Stack();
			// Starts at 1 for the header line and is incremented after every read. It therefore
			// equals the file line number of S_line used in the SCRIPT.<n> log channel.
			int linenumber = 1;
			string S_line;
			object o;
			while(true){
				S_line = "";
				try{
					// ReadLine returns null at end of file, which ends the loop normally. Only an
					// exception from the reader takes the read-error path.
					S_line = tr.ReadLine();
					linenumber++;
				}
				catch{
					tr.Close();
					operation = "iBurner Script File Read Error \"" + filename + "\".";
					Console.WriteLine(operation);
					LogManager.LogManager.Log("SCRIPT", operation);
					DateTime t2 = DateTime.Now;
					operation = "Script Processing ***ABORTED*** (" + t2.ToString("F", DateTimeFormatInfo.InvariantInfo) + ")";
					Console.WriteLine(operation);
					LogManager.LogManager.Log("SCRIPT", operation);
					Console.Beep();
					if (ManagedMode) {
						Console.WriteLine("Press any key to terminate.");
						Console.ReadKey(true);
					}
					operation = "";
					Console.WriteLine(operation);
					LogManager.LogManager.Log("SCRIPT", operation);
					return -1;
				}
				if (S_line == null) {
					break;
				}
				// Empty lines and lines starting with # are skipped. A whitespace-only line is not
				// empty, so it is pushed as an empty argument after trimming. A line with spaces
				// before its asterisk is also pushed as an argument, because the asterisk test is
				// made on the untrimmed text.
				if (S_line != "" && !S_line.StartsWith("#") && !S_line.StartsWith("*")) {
					S.Push(S_line.Trim());
				}
				else if (S_line.StartsWith("*")) {
					// Arguments must sit on the lines above their command. The command line itself
					// carries only the asterisk and the name, because any text after the name
					// becomes part of the name Operate compares.
					o = Operate(S, S_line.Trim(), linenumber, ref AbortScript);
					if (AbortScript) {
						// A failed command stops the script immediately, and no further lines are
						// read.
						break;
					}
					// Every path in Operate that returns false also sets AbortScript, and the
					// other paths return null. So with the commands shown, the loop breaks or
					// skips before anything is pushed here.
					if (o != null) {
						S.Push(o);
					}
				}
			}
			
			tr.Close();
			DateTime t = DateTime.Now;
			
			// Report Script Status
			if (AbortScript){
				Console.Beep();
				// Uses the time taken after the loop ended and the file was closed, not the moment
				// the failing command ran.
				operation = "Script Processing ***ABORTED*** (" + t.ToString("F", DateTimeFormatInfo.InvariantInfo) + ")";
				Console.WriteLine(operation);
				LogManager.LogManager.Log("SCRIPT", operation);
				// This hint goes to the console only; the failing command has already logged its
				// own reason.
				operation = "See Logfile for details";
				Console.WriteLine(operation);
			}
			else {
				operation = "Script Processing Complete (" + t.ToString("F", DateTimeFormatInfo.InvariantInfo) + ")";
				Console.WriteLine(operation);
				LogManager.LogManager.Log("SCRIPT", operation);
			}
			operation = "";
			Console.WriteLine(operation);
			LogManager.LogManager.Log("SCRIPT", operation);
			
			// Goodbye runs only here, after the loop. The early returns above skip it and handle
			// the managed-mode key wait themselves where they do it at all.
			Goodbye();
			
			return (AbortScript) ? -1 : 0;
		}
		
		/// <summary>
		/// Writes the current connection settings to the log only, not to the console. SETTINGS
		/// calls it.
		/// </summary>
		void LogDeviceSettings() {
			LogManager.LogManager.Log("SCRIPT", "Communication Settings:");
			LogManager.LogManager.Log("SCRIPT", "- EEPROM Slave Address      " + eeprom_base_address);
			LogManager.LogManager.Log("SCRIPT", "- Communication Retries     " + retry.ToString());
			LogManager.LogManager.Log("SCRIPT", "- iPort's Own Slave Address " + host_adapter_address);
			LogManager.LogManager.Log("SCRIPT", "- ComPort                   " + port.ToString());
			LogManager.LogManager.Log("SCRIPT", "- ComPort Baud Rate         " + serial_link_speed.ToString());
		}
		
		/// <summary>
		/// Carries out one command. op arrives as the trimmed line including its asterisk, and
		/// arguments come off S newest first, so for two arguments the second script line is popped
		/// before the first. AbortScript is reset on entry and set on every error path.
		/// </summary>
		object Operate (System.Collections.Stack S, String op, int linenumber, ref bool AbortScript) {
			op = op.Substring(1).ToLower();
			AbortScript = false;	// assume success
			
			string error_intro = "";
			
			string sPort, baud, haddress, eaddress, retry_arg;
			sPort = baud = haddress = eaddress = retry_arg = "";
			ConsoleKeyInfo ki;
			string s, load_address, fname;
			UInt32 value;
			FileHandling.SupportedFileFormats ff;
			int startAtHere;
			bool result;
			string s_error;
			int start_addr, stop_addr;
			string s1, s2;
			// The fill value for a newly selected device: every buffer byte starts as 0xFF, the
			// value BLANK expects in an erased EEPROM.
			byte v = 0xff;
			
			if (op == "port") {
				// PORT {com port}
				// Sets the Com Port
				error_intro = "PORT: ";
				// The count is checked before popping because Pop on an empty stack throws. Every
				// command that takes arguments has the same guard.
				if (S.Count < 1) {
					s = error_intro + "ERROR - Missing COM Port Number Argument.";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return false;
				}
				try{
					sPort = (string) S.Pop();
					// UInt32.Parse throws on negative text such as "-1", and Int32.Parse then
					// throws on values above Int32.MaxValue. Both failures land in the catch below
					// and abort the script.
					UInt32.Parse(sPort);
					port = Int32.Parse (sPort);
					s = error_intro + sPort + " - Set COM Port Number [" + sPort + "].";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
				}
				catch {
					s = error_intro + "ERROR - Run-Time Exception Detected, Check Command Argument(s).";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return false;
				}
			}
			else if (op == "haddress") {
				// HADDRESS {hex-number}
				// Sets the iPort's Own Slave Address (Hex)
				error_intro = "HADDRESS: ";
				if (S.Count < 1) {
					s = error_intro + "ERROR - Missing Address Argument(s).";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return false;
				}
				try{
					// The upper-cased text is stored rather than the parsed value, so "7e" is kept
					// as "7E". Text with a leading zero, such as "07E", passes the checks and is
					// stored exactly as typed.
					haddress = ((string) S.Pop()).ToUpper();
					value = UInt32.Parse(haddress, System.Globalization.NumberStyles.HexNumber);
					// The address must be even and within 02..FE. Worked cases: 7F fails as odd,
					// 00 is even but below 02, 100 is even but above FE, and 7E passes.
					if ((value&0x1) == 0x1) {
						s = error_intro + "ERROR - Invalid iPort Slave Address [0x" + haddress + "] Not Even (02, 04, ..., FE).";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						AbortScript = true;
						return false;
					}
					else if (value<0x02 || value>0xFE) {
						s = error_intro + "ERROR - Invalid iPort Slave Address [0x" + haddress + "] Out Of Range (02...FE).";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						AbortScript = true;
						return false;
					}
					host_adapter_address = haddress;
					s = error_intro + haddress + " - Set iPort's Own I2C Bus Slave Address [0x" + haddress + "].";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
				}
				catch {
					s = error_intro + "ERROR - Run-Time Exception Detected, Check Command Argument(s).";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return false;
				}
			}
			else if (op == "eaddress") {
				// EADDRESS {hex-number}
				// Sets the I2C bus slave address of the EEPROM (Hex)
				error_intro = "EADDRESS: ";
				if (S.Count < 1) {
					s = error_intro + "ERROR - Missing Address Argument.";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return false;
				}
				try{
					// Same rules as HADDRESS, so A0 passes, A1 fails as odd, and 0 fails the range
					// check.
					eaddress = ((string) S.Pop()).ToUpper();
					value = UInt32.Parse(eaddress, System.Globalization.NumberStyles.HexNumber);
					if ((value&0x1) == 0x1) {
						s = error_intro + "ERROR - Invalid EEPROM Slave Address [0x" + eaddress + "] Not Even (02, 04, ..., FE).";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						AbortScript = true;
						return false;
					}
					else if (value < 0x02 || value > 0xFE) {
						s = error_intro + "ERROR - Invalid EEPROM Slave Address [0x" + eaddress + "] Out Of Range (02...FE).";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						AbortScript = true;
						return false;
					}
					eeprom_base_address = eaddress;
					s = error_intro + eaddress + " - Set EEPROM I2C Bus Slave Address [0x" + eaddress + "].";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
				}
				catch {
					s = error_intro + "ERROR - Run-Time Exception Detected, Check Command Argument(s).";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return false;
				}
			}
			else if (op == "baud") {
				// BAUD {baudrate}
				// Sets the Baud Rate (19.2, 57.6, 115.2)
				error_intro = "BAUD: ";
				if (S.Count < 1) {
					s = error_intro + "ERROR - Missing Baud Rate Argument.";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return false;
				}
				try{
					baud = (string) S.Pop();
					// Only these three exact strings are accepted. Text such as "19200" or "115"
					// aborts with the invalid-value message.
					if (baud == "19.2") {
					serial_link_speed = iPortAFM.BaudRateValue.BAUD_19200;
					}
					else if (baud == "57.6") {
						serial_link_speed = iPortAFM.BaudRateValue.BAUD_57600;
					}
					else if (baud == "115.2") {
						serial_link_speed = iPortAFM.BaudRateValue.BAUD_115200;
					}
					else {
						s = error_intro + "ERROR - Invalid Baud Rate Argument Value [" + baud + "] (19.2, 57.6, 115.2).";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						AbortScript = true;
						return false;
					}
					s = error_intro + baud + " - Set Baud Rate [" + baud + "K].";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
				}
				catch {
					s = error_intro + "ERROR - Run-Time Exception Detected, Check Command Argument(s).";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return false;
				}
			}
			else if (op == "retry") {
				// RETRY {retrycount}
				// Sets the number of retries per I2C data frame during EEPROM operations (Blank, Erase, Program, Verify)
				error_intro = "RETRY: ";
				if (S.Count < 1) {
					s = error_intro + "ERROR - Missing Retry Count Argument.";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return false;
				}
				try{
					retry_arg = (string) S.Pop();
					// Same two-stage parse as PORT: negative or oversized counts throw and abort,
					// while 0 is accepted.
					UInt32.Parse(retry_arg);
					retry = Int32.Parse(retry_arg);
					s = error_intro + retry_arg + " - Set Retry Count [" + retry_arg + "].";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
				}
				catch {
					s = error_intro + "ERROR - Run-Time Exception Detected, Check Command Argument(s).";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return false;
				}
			}
			else if (op == "eeprom") {
				// EEPROM {manufacturer} {part_number}
				// Configures the device descriptor for the EEPROM Library which locks the device parameters of pitch, size_total and the buffer memory for subsequent library operations 
				error_intro = "EEPROM: ";
				if (S.Count < 2) {
					s = error_intro + "ERROR - Missing EEPROM Argument(s).";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return false;
				}
				try{
					// The part number was the later script line, so it is popped first into s1 and
					// the manufacturer second into s2. The lookup takes manufacturer and part in
					// that order.
					s1 = (string) S.Pop();
					s2 = (string) S.Pop();
					eeprom = Program.D.GetChip_Numerical(s2, s1);
					// A size_total of 1 is treated as the not-found result. Any other size is
					// accepted as a real device.
					if (eeprom.size_total == 1) {
						s = error_intro + "ERROR - EEPROM Library Definition Not Found [" + s2 + ", " + s1 +"].";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						AbortScript = true;
						return false;
					}
					
					// Replaces the shared buffer with size_total entries of 0xFF, for example 8192
					// entries for an 8192-byte part, discarding data loaded for any earlier
					// device. ERASE, BLANK and VERIFY take their stop address from this Count.
					iBurner.Program.B = new ArrayList(eeprom.size_total);
					for (int i = 0; i<eeprom.size_total; i++) {
						iBurner.Program.B.Add(v);
					}
						
					// From here on, LOAD and the hardware commands are allowed.
					operations_unlocked = true;
						
					s = error_intro + "Device Selection SUCCESSFUL [" + s2 + ", " + s1 + "].";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
				}
				catch {
					s = error_intro + "ERROR - Run-Time Exception Detected, Check Command Argument(s).";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return false;
				}
			}
			else if (op.StartsWith("pause")) {
				// PAUSE
				// Stops operation to wait for operator response to press
				// - any key to continue
				// - ESCape to quit
				error_intro = "PAUSE: ";
				try{
					s = error_intro + "Press any key to Continue, ESCape to Quit.";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					ki = Console.ReadKey(true);
					// Escape sets AbortScript but does not return early. The method falls through
					// to return null, and Main then stops.
					if (ki.Key == ConsoleKey.Escape) {
						s = error_intro + "Script Aborted By User.";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						AbortScript = true;
					}
					else {
						s = error_intro + "Script Continued By User.";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					}
				}
				catch {
					s = error_intro + "ERROR - Run-Time Exception Detected.";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
				}
			}
			else if (op.StartsWith("quit")) {
				// QUIT
				// Discards one pending command argument, if any
				error_intro = "QUIT: ";
				// With nothing pending this does nothing. Otherwise it drops the top entry and
				// lets the script continue; it aborts only if that entry is not a string.
				if (S.Count < 1) {
					return null;
				}
				try{
					sPort = (string) S.Pop();
				}
				catch {
					s = error_intro + "ERROR - Run-Time Exception Detected, Check Command Argument(s).";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return null;
				}
			}
			else if (op.StartsWith("msg")) {
				// MSG {'instructions'}
				// Posts text information to the operator
				error_intro = "MSG: ";
				if (S.Count < 1) {
					s = error_intro + "ERROR - Missing Argument.";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return null;
				}
				try{
					// The displayed text is the argument line above the command, already trimmed
					// by Main.
					s = error_intro + (string)S.Pop();
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
				} catch {
					s = error_intro + "ERROR - Run-Time Exception Detected, Check Command Argument(s).";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return null;
				}
			}
			else if (op == "load") {
				// LOAD {file_path} {file_format} {hex-address}
				error_intro = "LOAD: ";
				if (operations_unlocked) {
					// LOAD needs three pending arguments: the file path, then the format name,
					// then the hex address, each on its own line.
					if (S.Count < 3) {
						s = error_intro + "ERROR - Missing Argument(s).";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						AbortScript = true;
						return false;
					}
					try{
						// Popped in reverse of the script order (path, format, address): the hex
						// load address first, then the format name into s, then the path.
						load_address = (string) S.Pop();
						s = ((string) S.Pop()).ToLower();
						fname = (string) S.Pop();
						if (s == "bin") {
							ff = FileHandling.SupportedFileFormats.Binary;
						}
						else if (s == "hex") {
							ff = FileHandling.SupportedFileFormats.IntelHex;
						}
						else if (s == "s19") {
							ff = FileHandling.SupportedFileFormats.MotorolaS19;
						}
						else {
							s = error_intro + "ERROR - Invalid File Format Argument.";
							Console.WriteLine(s);
							LogManager.LogManager.Log("SCRIPT." + linenumber, s);
							AbortScript = true;
							return false;
						}
						// The address is hex with no prefix, so "100" loads the file at buffer
						// offset 256.
						startAtHere = Int32.Parse(load_address,System.Globalization.NumberStyles.HexNumber);
						// LoadFile writes into the shared buffer. On failure it leaves the reason
						// in FileHandling.LastError, which is read below.
						result = FileHandling.LoadFile(iBurner.Program.B, fname, ff, startAtHere);
						if (result) {
							// s still holds the lower-cased format name at this point, so the
							// message reads like "[image.hex, hex, 0x100]". Only this success line
							// puts the SCRIPT.<n> prefix on the console copy.
							s = error_intro + "File Load SUCCESSFUL [" + fname + ", " + s + ", 0x" + String.Format("{0:X}", startAtHere) +"]";
							Console.WriteLine("SCRIPT." + linenumber + s);
							LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						}
						else {
							s_error = "Unable to process file";
							// Maps each known error code to operator text; any other code keeps
							// the generic message. The Intel Hex and S19 forms of the same fault
							// share one text.
							switch (FileHandling.LastError) {
								case FileHandling.ErrorValues.FileNotFound:
									s_error = "File Not Found.";
									break;
								case FileHandling.ErrorValues.ErrorOpeningFile:
									s_error = "Cannot Open File.";
									break;
								case FileHandling.ErrorValues.ErrorReadingFile:
									s_error = "Cannot Read File.";
									break;
								case FileHandling.ErrorValues.InvalidMemoryRange:
									s_error = "Buffer Memory Range Violation.";
									break;
								case FileHandling.ErrorValues.NotEnoughSpace:
									s_error = "File Exceeds Buffer Size.";
									break;
								case FileHandling.ErrorValues.BadHexFile_BadChecksumOnRecord:
									s_error = "Invalid File Checksum Detected.";
									break;
								case FileHandling.ErrorValues.BadHexFile_InvalidRecord:
									s_error = "Invalid File Record Found.";
									break;
								case FileHandling.ErrorValues.BadHexFile_NoEndOfFileRecord:
									s_error = "Incomplete File Record Found.";
									break;
								case FileHandling.ErrorValues.BadHexFile_OverlappingRecords:
									s_error = "Overlapping File Record Found.";
									break;
								case FileHandling.ErrorValues.BadS19File_BadChecksumOnRecord:
									s_error = "Invalid File Checksum Detected.";
									break;
								case FileHandling.ErrorValues.BadS19File_InvalidRecord:
									s_error = "Invalid File Record Found.";
									break;
								case FileHandling.ErrorValues.BadS19File_NoEndOfFileRecord:
									s_error = "Incomplete File Record Found.";
									break;
								case FileHandling.ErrorValues.BadS19File_OverlappingRecords:
									s_error = "Overlapping File Record Found.";
									break;
							}
							// s is still the format name here; it is overwritten with the message
							// only after the format has been included.
							s = error_intro + "ERROR - File Load FAILURE [" + fname + ", " + s + ", 0x" + String.Format("{0:X}", startAtHere) +"]";
							Console.WriteLine(s);
							LogManager.LogManager.Log("SCRIPT." + linenumber, s);
							s = error_intro + "ERROR - " + s_error;
							Console.WriteLine(s);
							LogManager.LogManager.Log("SCRIPT." + linenumber, s);
							AbortScript = true;
							return false;
						}
					}
					catch {
						s = error_intro + "ERROR - Run-Time Exception Detected, Check Command Argument(s).";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						AbortScript = true;
						return false;
					}
				}
				else {
					s = error_intro + "ERROR - EEPROM Configuration Operation Missing.";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return false;
				}
			}
			else if (op == "erase") {
				// ERASE
				// Erases the eeprom using the EEPROM Library Description
				error_intro = "ERASE: ";
				if (operations_unlocked) {
					try{
						s = error_intro + "Preparing to Erase EEPROM.";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						// Erase covers the whole buffer range 0..Count-1, whose length equals
						// size_total from the EEPROM command, and passes no data buffer.
						EEPROMProgrammer DP = new EEPROMProgrammer(
								"erasing",
								port,
								host_adapter_address,
								eeprom_base_address,
								eeprom,
								serial_link_speed,
								0,
								iBurner.Program.B.Count-1, // stop address
								EEPROMProgrammer.EEPROMOperation.Erase,
								retry,
								null
								);
						// Each outcome handler pushes a bool onto S before clearing Operating, so
						// the pop after the wait finds that result on top.
						DP.OperationInterrupted += new I2C_Programmer.EEPROMProgrammer.OperationInterruptedHandler(EEPROM_OperationInterrupted);
						DP.OperationComplete += new I2C_Programmer.EEPROMProgrammer.OperationCompleteHandler(EEPROM_OperationComplete);
						DP.OperationDidNotComplete += new I2C_Programmer.EEPROMProgrammer.OperationDidNotCompleteHandler(EEPROM_OperationDidNotComplete);
						DP.Log += new I2C_Programmer.EEPROMProgrammer.LogHandler(P_Log);
						DP.ConfigureProgressMonitor += new I2C_Programmer.EEPROMProgrammer.ConfigureProgressMonitorHandler(P_ConfigureProgressMonitor);
						DP.UpdateProgressMonitor += new I2C_Programmer.EEPROMProgrammer.UpdateProgressMonitorHandler(P_UpdateProgressMonitor);
						// DP.Main runs on a new thread while this thread polls Operating every 100
						// ms. The wait has no timeout and lasts until one of the handlers runs.
						Thread EEPROM_DownloadThread = new Thread(new ThreadStart(DP.Main));
						Operating = true;
						EEPROM_DownloadThread.Start();
						while(Operating){
							Thread.Sleep(100);
						}
						Thread.Sleep(1000);
						try{
							// The top of S is the handler's bool even when unused arguments remain
							// beneath it. If the top is not a bool, the cast throws and the
							// thread-exception message is reported.
							result = (bool) S.Pop();
							if (!result) {
								s = error_intro + "EEPROM Erase FAILURE.";
								Console.WriteLine(s);
								LogManager.LogManager.Log("SCRIPT." + linenumber, s);
								AbortScript = true;
								return false;
							}
							else {
								s = error_intro + "EEPROM Erase SUCCESSFUL.";
								Console.WriteLine(s);
								LogManager.LogManager.Log("SCRIPT." + linenumber, s);
							}
						}
						catch {
							s = error_intro + "ERROR - Erase Thread Exception Detected.";
							Console.WriteLine(s);
							LogManager.LogManager.Log("SCRIPT." + linenumber, s);
							AbortScript = true;
							return false;
						}
					}
					catch {
						s = error_intro + "ERROR - Run-Time Exception Detected.";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						AbortScript = true;
						return false;
					}
				}
				else {
					s = error_intro + "ERROR - EEPROM Configuration Operation Missing.";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return false;
				}
			}
			else if (op == "blank") {
				// BLANK
				// Blank checks the eeprom for 0xFF's throughout its address space using the EEPROM Library Description
				error_intro = "BLANK: ";
				if (operations_unlocked) {
					try{
						s = error_intro + "Preparing to Blank Check EEPROM.";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						// Same run shape as ERASE, but with the blank-check operation over
						// 0..Count-1 and no data buffer.
						EEPROMProgrammer DP = new EEPROMProgrammer(
								"verifying",
								port,
								host_adapter_address,
								eeprom_base_address,
								eeprom,
								serial_link_speed,
								0,
								Program.B.Count-1, // stop address
								EEPROMProgrammer.EEPROMOperation.BlankCheck,
								retry,
								null
								);
						DP.OperationInterrupted += new I2C_Programmer.EEPROMProgrammer.OperationInterruptedHandler(EEPROM_OperationInterrupted);
						DP.OperationComplete += new I2C_Programmer.EEPROMProgrammer.OperationCompleteHandler(EEPROM_OperationComplete);
						DP.OperationDidNotComplete += new I2C_Programmer.EEPROMProgrammer.OperationDidNotCompleteHandler(EEPROM_OperationDidNotComplete);
						DP.Log += new I2C_Programmer.EEPROMProgrammer.LogHandler(P_Log);
						DP.ConfigureProgressMonitor += new I2C_Programmer.EEPROMProgrammer.ConfigureProgressMonitorHandler(P_ConfigureProgressMonitor);
						DP.UpdateProgressMonitor += new I2C_Programmer.EEPROMProgrammer.UpdateProgressMonitorHandler(P_UpdateProgressMonitor);
						Thread EEPROM_DownloadThread = new Thread(new ThreadStart(DP.Main));
						Operating = true;
						EEPROM_DownloadThread.Start();
						while(Operating){
							Thread.Sleep(100);
						}
						Thread.Sleep(1000);
						try{
							// Same result pop as ERASE: the handler's bool decides between the
							// success and failure messages.
							result = (bool) S.Pop();
							if (!result) {
								s = error_intro + "EEPROM Blank Check FAILURE.";
								Console.WriteLine(s);
								LogManager.LogManager.Log("SCRIPT." + linenumber, s);
								AbortScript = true;
								return false;
							}
							else {
								s = error_intro + "EEPROM Blank Check SUCCESSFUL.";
								Console.WriteLine(s);
								LogManager.LogManager.Log("SCRIPT." + linenumber, s);
							}
						}
						catch {
							s = error_intro + "ERROR - Blank Check Thread Exception Detected.";
							Console.WriteLine(s);
							LogManager.LogManager.Log("SCRIPT." + linenumber, s);
							AbortScript = true;
							return false;
						}
					}
					catch {
						s = error_intro + "ERROR - Run-Time Exception Detected.";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						AbortScript = true;
						return false;
					}
				}
				else {
					s = error_intro + "ERROR - EEPROM Configuration Operation Missing.";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return false;
				}
			}
			else if (op == "verify") {
				// VERIFY
				// Verifies the EEPROM matches the buffer
				error_intro = "VERIFY: ";
				if (operations_unlocked) {
					try{
						s = error_intro + "Preparing to Verify EEPROM.";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						// Passes the buffer as comparison data over the full range 0..Count-1. The
						// whole device is compared, not just a range written by an earlier
						// PROGRAM.
						EEPROMProgrammer DP = new EEPROMProgrammer(
								"verifying",
								port,
								host_adapter_address,
								eeprom_base_address,
								eeprom,
								serial_link_speed,
								0,
								iBurner.Program.B.Count-1, // stop address
								EEPROMProgrammer.EEPROMOperation.Compare,
								retry,
								Program.B
								);
						DP.OperationInterrupted += new I2C_Programmer.EEPROMProgrammer.OperationInterruptedHandler(EEPROM_OperationInterrupted);
						DP.OperationComplete += new I2C_Programmer.EEPROMProgrammer.OperationCompleteHandler(EEPROM_OperationComplete);
						DP.OperationDidNotComplete += new I2C_Programmer.EEPROMProgrammer.OperationDidNotCompleteHandler(EEPROM_OperationDidNotComplete);
						DP.Log += new I2C_Programmer.EEPROMProgrammer.LogHandler(P_Log);
						DP.ConfigureProgressMonitor += new I2C_Programmer.EEPROMProgrammer.ConfigureProgressMonitorHandler(P_ConfigureProgressMonitor);
						DP.UpdateProgressMonitor += new I2C_Programmer.EEPROMProgrammer.UpdateProgressMonitorHandler(P_UpdateProgressMonitor);
						Thread EEPROM_DownloadThread = new Thread(new ThreadStart(DP.Main));
						Operating = true;
						EEPROM_DownloadThread.Start();
						while(Operating){
							Thread.Sleep(100);
						}
						Thread.Sleep(1000);
						try{
							// A false here covers both a mismatch reported by the programmer and a
							// run that was interrupted or did not complete.
							result = (bool) S.Pop();
							if (!result) {
								s = error_intro + "EEPROM Verify FAILURE.";
								Console.WriteLine(s);
								LogManager.LogManager.Log("SCRIPT." + linenumber, s);
								AbortScript = true;
								return false;
							}
							else {
								s = error_intro + "EEPROM Verify SUCCESSFUL.";
								Console.WriteLine(s);
								LogManager.LogManager.Log("SCRIPT." + linenumber, s);
							}
						}
						catch {
							s = error_intro + "ERROR - Verify Thread Exception Detected.";
							Console.WriteLine(s);
							LogManager.LogManager.Log("SCRIPT." + linenumber, s);
							AbortScript = true;
							return false;
						}
					}
					catch {
						s = error_intro + "ERROR - Run-Time Exception Detected, Check Command Argument(s).";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						AbortScript = true;
						return false;
					}
				}
				else {
					s = error_intro + "ERROR - EEPROM Configuration Operation Missing.";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return false;
				}
			}
			else if (op == "program") {
				// PROGRAM {start_address | end_address}
				// Programs the EEPROM from the buffer using the EEPROM Library Description
				error_intro = "PROGRAM: ";
				if (operations_unlocked) {
					if (S.Count < 2) {
						s = error_intro + "ERROR - Missing Argument(s).";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						AbortScript = true;
						return false;
					}
					try{
						// The stop address was the later script line, so it is popped first into
						// s1, and the start comes from s2. Both are hex with no prefix.
						s1 = (string) S.Pop();
						s2 = (string) S.Pop();
						start_addr = Int32.Parse(s2, System.Globalization.NumberStyles.HexNumber);
						stop_addr = Int32.Parse(s1, System.Globalization.NumberStyles.HexNumber);
						// A stop address of (0x0000, 0x0000) means end of address space
						if (start_addr==0 && stop_addr==0)
							stop_addr = eeprom.size_total - 1;
						// Hex parsing into Int32 can yield negative values; "FFFFFFFF" gives -1.
						// So the start_addr < 0 test is reachable. The stop address must be below the
						// buffer length.
						if (start_addr < 0 || start_addr > stop_addr || stop_addr >= Program.B.Count) {
							// Reports only the first rule that fails. With a 256-byte buffer,
							// start 10 and stop 8 gives the range error, and start 0 with stop 100
							// gives the stop error, because 0x100 is 256.
							if (start_addr < 0) {
								s = error_intro + "ERROR - Invalid Start Address [0x" + String.Format("{0:X}", start_addr) + "].";
							}
							else if (start_addr > stop_addr) {
								s = error_intro + "ERROR - Invalid Address Range [Start 0x" + String.Format("{0:X}", start_addr) + " > Stop 0x" + String.Format("{0:X}", stop_addr) + "].";
							}
							else {
								s = error_intro + "ERROR - Invalid Stop Address [Stop 0x" + String.Format("{0:X}", stop_addr) + " > Max 0x" + String.Format("{0:X}", Program.B.Count-1) + "].";
							}
							Console.WriteLine(s);
							LogManager.LogManager.Log("SCRIPT." + linenumber, s);
							AbortScript = true;
							return false;
						}
						
						s = error_intro + "Preparing to Program EEPROM [0x" + String.Format("{0:X}", start_addr) + "...0x" + String.Format("{0:X}", stop_addr) + "].";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						// The checked range is passed together with the whole buffer, and the
						// buffer is the data source for the Program operation.
						EEPROMProgrammer DP = new EEPROMProgrammer(
								"programming",
								port,
								host_adapter_address,
								eeprom_base_address,
								eeprom,
								serial_link_speed,
								start_addr,
								stop_addr,
								EEPROMProgrammer.EEPROMOperation.Program,
								retry,
								Program.B
								);
						DP.OperationInterrupted += new I2C_Programmer.EEPROMProgrammer.OperationInterruptedHandler(EEPROM_OperationInterrupted);
						DP.OperationComplete += new I2C_Programmer.EEPROMProgrammer.OperationCompleteHandler(EEPROM_OperationComplete);
						DP.OperationDidNotComplete += new I2C_Programmer.EEPROMProgrammer.OperationDidNotCompleteHandler(EEPROM_OperationDidNotComplete);
						DP.Log += new I2C_Programmer.EEPROMProgrammer.LogHandler(P_Log);
						DP.ConfigureProgressMonitor += new I2C_Programmer.EEPROMProgrammer.ConfigureProgressMonitorHandler(P_ConfigureProgressMonitor);
						DP.UpdateProgressMonitor += new I2C_Programmer.EEPROMProgrammer.UpdateProgressMonitorHandler(P_UpdateProgressMonitor);
						Thread EEPROM_DownloadThread = new Thread(new ThreadStart(DP.Main));
						Operating = true;
						EEPROM_DownloadThread.Start();
						while(Operating){
							Thread.Sleep(100);
						}
						Thread.Sleep(1000);
						try{
							// The handler pushes true only when the programmer's Result is
							// Succeeded, so any other result ends up here as a failure.
							result = (bool) S.Pop();
							if (!result) {
								s = error_intro + "EEPROM Program FAILURE.";
								Console.WriteLine(s);
								LogManager.LogManager.Log("SCRIPT." + linenumber, s);
								AbortScript = true;
								return false;
							}
							else {
								s = error_intro + "EEPROM Program SUCCESSFUL.";
								Console.WriteLine(s);
								LogManager.LogManager.Log("SCRIPT." + linenumber, s);
							}
						}
						catch {
							s = error_intro + "ERROR - Program Thread Exception Detected.";
							Console.WriteLine(s);
							LogManager.LogManager.Log("SCRIPT." + linenumber, s);
							AbortScript = true;
							return false;
						}
					}
					catch {
						s = error_intro + "ERROR - Run-Time Exception Detected, Check Command Argument(s).";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						AbortScript = true;
						return false;
					}
				}
				else {
					s = error_intro + "ERROR - EEPROM Configuration Operation Missing.";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return false;
				}
			}
			else if (op == "programwsn") {
				// PROGRAMWSN {start_address | end_address}
				// Writes the serial number into the buffer, then programs the EEPROM from the buffer using the EEPROM Library Description
				error_intro = "PROGRAMWSN: ";
				if (operations_unlocked) {
					if (S.Count < 2) {
						s = error_intro + "ERROR - Missing Argument(s).";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						AbortScript = true;
						return false;
					}
					try{
						// Argument order, the 0,0 full-range rule and the range checks are the
						// same as for PROGRAM.
						s1 = (string) S.Pop();
						s2 = (string) S.Pop();
						start_addr = Int32.Parse(s2, System.Globalization.NumberStyles.HexNumber);
						stop_addr = Int32.Parse(s1, System.Globalization.NumberStyles.HexNumber);
						// A stop address of (0x0000, 0x0000) means end of address space
						if (start_addr==0 && stop_addr==0)
							stop_addr = eeprom.size_total - 1;
						if (start_addr < 0 || start_addr > stop_addr || stop_addr >= Program.B.Count) {
							if (start_addr < 0) {
								s = error_intro + "ERROR - Invalid Start Address [0x" + String.Format("{0:X}", start_addr) + "].";
							}
							else if (start_addr > stop_addr) {
								s = error_intro + "ERROR - Invalid Address Range [Start 0x" + String.Format("{0:X}", start_addr) + " > Stop 0x" + String.Format("{0:X}", stop_addr) + "].";
							}
							else {
								s = error_intro + "ERROR - Invalid Stop Address [Stop 0x" + String.Format("{0:X}", stop_addr) + " > Max 0x" + String.Format("{0:X}", Program.B.Count-1) + "].";
							}
							Console.WriteLine(s);
							LogManager.LogManager.Log("SCRIPT." + linenumber, s);
							AbortScript = true;
							return false;
						}
						
						// Read supplies the serial number, its buffer address and its size. If it
						// fails, the script stops before the buffer is changed.
						if(!SNF.Read())
						{
							s = error_intro + "ERROR - Serial Number File Read FAILURE [sn.txt].";
							Console.WriteLine(s);
							LogManager.LogManager.Log("SCRIPT." + linenumber, s);
							AbortScript = true;
							return false;
						}
						s = error_intro + "Writing serial number [" + SNF.SN + "] to Buffer at [0x" + SNF.Address.ToString("X") + "]";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						// This requires Address + Size <= Count. For example, with Count 256,
						// Address 250 and Size 6, the number ends on the last buffer byte.
						if (SNF.Address+SNF.Size>iBurner.Program.B.Count) {
							s = error_intro + "ERROR - Serial number does not fit in the buffer.";
							Console.WriteLine(s);
							LogManager.LogManager.Log("SCRIPT." + linenumber, s);
							AbortScript = true;
							return false;
						}
						// Copies Size elements of SN into the buffer, each cast to a byte,
						// overwriting anything LOAD put there. The stamp stays in the buffer after
						// the run, so a later PROGRAM writes it again.
						for(int i=0; i<SNF.Size; i++)
						{
							Program.B[SNF.Address + i] = (byte) SNF.SN[i];
						}
						
						writeSN = true;
					
					}
						
					catch {
						s = error_intro + "ERROR - Run-Time Exception Detected, Check Command Argument(s).";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						AbortScript = true;
						return false;
					}
					
					// Programming uses the parsed start and stop, so the stamped bytes reach the
					// device only if Address..Address+Size-1 lies inside that range.
					try{
						s = error_intro + "Preparing to Program EEPROM [0x" + String.Format("{0:X}", start_addr) + "...0x" + String.Format("{0:X}", stop_addr) + "].";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						EEPROMProgrammer DP = new EEPROMProgrammer(
								"programming",
								port,
								host_adapter_address,
								eeprom_base_address,
								eeprom,
								serial_link_speed,
								start_addr,
								stop_addr,
								EEPROMProgrammer.EEPROMOperation.Program,
								retry,
								Program.B
								);
						DP.OperationInterrupted += new I2C_Programmer.EEPROMProgrammer.OperationInterruptedHandler(EEPROM_OperationInterrupted);
						DP.OperationComplete += new I2C_Programmer.EEPROMProgrammer.OperationCompleteHandler(EEPROM_OperationComplete);
						DP.OperationDidNotComplete += new I2C_Programmer.EEPROMProgrammer.OperationDidNotCompleteHandler(EEPROM_OperationDidNotComplete);
						DP.Log += new I2C_Programmer.EEPROMProgrammer.LogHandler(P_Log);
						DP.ConfigureProgressMonitor += new I2C_Programmer.EEPROMProgrammer.ConfigureProgressMonitorHandler(P_ConfigureProgressMonitor);
						DP.UpdateProgressMonitor += new I2C_Programmer.EEPROMProgrammer.UpdateProgressMonitorHandler(P_UpdateProgressMonitor);
						Thread EEPROM_DownloadThread = new Thread(new ThreadStart(DP.Main));
						Operating = true;
						EEPROM_DownloadThread.Start();
						while(Operating){
							Thread.Sleep(100);
						}
						Thread.Sleep(1000);
						try{
							// A successful pop of true here means EEPROM_OperationComplete has
							// already advanced and saved the serial number.
							result = (bool) S.Pop();
							if (!result) {
								s = error_intro + "EEPROM Program FAILURE.";
								Console.WriteLine(s);
								LogManager.LogManager.Log("SCRIPT." + linenumber, s);
								AbortScript = true;
								return false;
							}
							else {
								s = error_intro + "EEPROM Program SUCCESSFUL.";
								Console.WriteLine(s);
								LogManager.LogManager.Log("SCRIPT." + linenumber, s);
							}
						}
						catch {
							s = error_intro + "ERROR - Program Thread Exception Detected.";
							Console.WriteLine(s);
							LogManager.LogManager.Log("SCRIPT." + linenumber, s);
							AbortScript = true;
							return false;
						}
					}
					catch {
						s = error_intro + "ERROR - Run-Time Exception Detected, Check Command Argument(s).";
						Console.WriteLine(s);
						LogManager.LogManager.Log("SCRIPT." + linenumber, s);
						AbortScript = true;
						return false;
					}
				}
				else {
					s = error_intro + "ERROR - EEPROM Configuration Operation Missing.";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return false;
				}
			}
			else if (op.StartsWith("beep")) {
				// BEEP
				// Single warble beep
				error_intro = "BEEP: ";
				// Takes no argument and leaves S unchanged.
				Console.Beep();
			}
			else if (op.StartsWith("settings")) {
				// SETTINGS
				// Reports settings for communication
				error_intro = "SETTINGS: ";
				try{
					// The settings go to the log only, so nothing appears on the console.
					LogDeviceSettings();
				}
				catch {
					s = error_intro + "ERROR - Run-Time Exception Detected.";
					Console.WriteLine(s);
					LogManager.LogManager.Log("SCRIPT." + linenumber, s);
					AbortScript = true;
					return null;
				}
			}
			else {
				// Any other name aborts the script. The message shows the lower-cased name as it
				// was compared, including any text after it on the line.
				error_intro = "SCRIPT: ";
				s = error_intro + "ERROR - Unrecognized Script Command \"*" + op + "\"";
				Console.WriteLine(s);
				LogManager.LogManager.Log("SCRIPT." + linenumber, s);
				AbortScript = true;
				return null;
			}
			return null;		// Success -no value needed
		}
		
		/// <summary>
		/// Called only after a run that reached the end of the file. Console.ReadKey returns on any
		/// key, not just the Enter key the prompt names.
		/// </summary>
		void Goodbye()
		{
			if (ManagedMode) {
				Console.WriteLine("Script is running in managed mode, press enter to close this window.");
				Console.ReadKey();
			}
		}

#region EEPROM Processor events
		/// <summary>
		/// Progress events are accepted and ignored; the console engine shows no progress display.
		/// </summary>
		private void P_UpdateProgressMonitor(I2C_Programmer.EEPROMProgrammer sender, int value)
		{
		}

		private void P_ConfigureProgressMonitor(I2C_Programmer.EEPROMProgrammer sender, int max)
		{
		}

		private void P_ClearLog(I2C_Programmer.EEPROMProgrammer sender)
		{
		}
#endregion

#region EEPROM Processor results
		/// <summary>
		/// Ends the operation, pushes false as the command's result, cancels any pending
		/// serial-number advance, and then releases the polling loop. Operating must be cleared
		/// last so the result is already on S when the script thread resumes.
		/// </summary>
		void EEPROM_OperationDidNotComplete(I2C_Programmer.EEPROMProgrammer sender)
		{
			sender.EndOperation();
			S.Push(false);
			writeSN = false;
			Operating = false;
		}
		
		/// <summary>
		/// Same sequence as OperationDidNotComplete. The interruption text is not shown or logged
		/// here.
		/// </summary>
		void EEPROM_OperationInterrupted(I2C_Programmer.EEPROMProgrammer sender, string text)
		{
			sender.EndOperation();
			S.Push(false);
			writeSN = false;
			Operating = false;
		}
		
		/// <summary>
		/// The push must happen before Operating becomes false, because the script thread reads S
		/// as soon as its wait ends.
		/// </summary>
		void EEPROM_OperationComplete(I2C_Programmer.EEPROMProgrammer sender)
		{
			// A Succeeded result pushes true. Any other result pushes false, and the command then
			// reports failure.
			if (sender.Result == EEPROMProgrammer.OperationResult.Succeeded)
				S.Push(true);
			else 
				S.Push(false);
			sender.EndOperation();
			// Advances and saves the serial number when a PROGRAMWSN run succeeded, so the next
			// run stamps the following number.
			if (writeSN && sender.Result == EEPROMProgrammer.OperationResult.Succeeded)
			{
				SNF.Increment();
				SNF.Write();
			}
			// Cleared on both outcomes, so a later plain PROGRAM never advances the number.
			writeSN = false;
			Operating = false;
		}
		
		/// <summary>
		/// Forwards programmer log text to the log under the EEPROM channel; nothing is printed to
		/// the console.
		/// </summary>
		void P_Log(I2C_Programmer.EEPROMProgrammer sender, string text)
		{
			LogManager.LogManager.Log("EEPROM", text);
		}
#endregion
		
	}
	
}
