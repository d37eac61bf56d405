using System;
using MCC.iPort;
using Membuffer;

namespace iBurner
{
	/// <summary>
	/// Create the script file for ibrun tool
	/// </summary>
	public class ScriptAuthoring
	{
		/// <summary>
		/// Create portion of script file to set program settings
		/// </summary>
		/// <param name="port">com port index</param>
		/// <param name="haddress">iPort's own slave address</param>
		/// <param name="eaddress">eeprom slave address</param>
		/// <param name="baud">iport baud rate enumeration</param>
		/// <param name="retry">burner retry value</param>
		/// <param name="manufacturer">eeprom manufacturer</param>
		/// <param name="product">eeprom product</param>
		/// <returns>script portion in string type</returns>
		static public string Configure(int port, byte haddress, byte eaddress, iPortAFM.BaudRateValue baud, int retry, string manufacturer, string product)
		{
			string s = "# BEGIN CONFIGURATION" + Environment.NewLine;
			// Each setting is written as its value line followed by the command line that consumes
			// it, so the value must always come before its command.
			s += port + Environment.NewLine + "*port" + Environment.NewLine;
			// Addresses are padded to at least two hex digits, so 5 gives "05"; a value of 256 or
			// more would still print all of its digits.
			s += IntToHex(haddress, 2) + Environment.NewLine + "*haddress" + Environment.NewLine;
			s += IntToHex(eaddress, 2) + Environment.NewLine + "*eaddress" + Environment.NewLine;
			// A baud value outside these three cases adds nothing, leaving an empty value line
			// before *baud.
			switch (baud)
			{
				case iPortAFM.BaudRateValue.BAUD_19200:
					s += "19.2";
					break;
				case iPortAFM.BaudRateValue.BAUD_57600:
					s += "57.6";
					break;
				case iPortAFM.BaudRateValue.BAUD_115200:
					s += "115.2";
					break;
			}
			s += Environment.NewLine + "*baud" + Environment.NewLine;
			s += retry + Environment.NewLine + "*retry" + Environment.NewLine;
			// Manufacturer and product go on two separate lines with no marker between them, so a
			// null or empty name still takes a line and a name containing a newline shifts every
			// line after it.
			s += manufacturer + Environment.NewLine;
			s += product + Environment.NewLine;
			s += "*eeprom" + Environment.NewLine;
			s += "*settings" + Environment.NewLine;
			s += "# END CONFIGURATION" + Environment.NewLine + Environment.NewLine;
			return s;
		}

		/// <summary>
		/// Create part of script file to load a file into memory
		/// </summary>
		/// <param name="filename">file name</param>
		/// <param name="filetype">file type</param>
		/// <param name="offset">flashmemory start</param>
		/// <returns>script portion in string type</returns>
		static public string LoadFile(string filename, FileHandling.SupportedFileFormats filetype, int offset)
		{
			string s = "# BEGIN FILE LOADING" + Environment.NewLine;
			s += filename + Environment.NewLine;
			switch (filetype)
			{
				case FileHandling.SupportedFileFormats.Binary:
					s += "bin" + Environment.NewLine;
					break;
				case FileHandling.SupportedFileFormats.IntelHex:
					s += "hex" + Environment.NewLine;
					break;
				case FileHandling.SupportedFileFormats.MotorolaS19:
					s += "s19" + Environment.NewLine;
					break;
				// Any format not listed is loaded as binary, the same as Binary.
				default:
					s += "bin" + Environment.NewLine;
					break;
			}
			//if offset is negative, its decimal value is shown as well
			if (offset < 0)
			{
				s += "#(" + offset.ToString() + " decimal)" + Environment.NewLine;
			}
			// ToString("X") on a negative int gives its 32-bit two's complement, so -16 becomes
			// FFFFFFF0; the decimal comment above keeps the intended value readable.
			s += offset.ToString("X") + Environment.NewLine;
			s += "*load" + Environment.NewLine;
			s += "# END FILE LOADING" + Environment.NewLine + Environment.NewLine;
			return s;
		}

		/// <summary>
		/// Create script portion that writes message to console window
		/// </summary>
		/// <param name="text">string message</param>
		/// <returns>string part of script</returns>
		static public string Message(string text)
		{
			string s = "# BEGIN PRINT MESSAGE" + Environment.NewLine;
			// The text is added as is, so a newline inside it would split the message and place
			// part of it on a line of its own.
			s += text;
			s += Environment.NewLine + "*msg" + Environment.NewLine;
			s += "# END PRINT MESSAGE" + Environment.NewLine + Environment.NewLine;
			return s;
		}

		/// <summary>
		/// Create script part that beeps and pauses the script by asking user to press a key
		/// </summary>
		/// <returns>script part string</returns>
		static public string Pause()
		{
			// The beep comes before the pause so the user hears a signal before the script waits
			// for a key.
			string s = "*beep" + Environment.NewLine;
			s += "*pause" + Environment.NewLine + Environment.NewLine;
			return s;
		}

		/// <summary>
		/// Create script part that beeps
		/// </summary>
		/// <returns>script part in string</returns>
		static public string Beep()
		{
			string s = "*beep" + Environment.NewLine + Environment.NewLine;
			return s;
		}

		/// <summary>
		/// Create script part that programs with given parameters
		/// </summary>
		/// <param name="start">start flash address</param>
		/// <param name="stop">last flash address</param>
		/// <param name="with_sn">burn serial number to eeprom as well</param>
		/// <returns>script portion in string type</returns>
		static public string Program(int start, int stop, bool with_sn)
		{
			string s = "# BEGIN PROGRAMMING" + Environment.NewLine;
			// Both addresses are written in hex without padding, so 4096 becomes "1000", and the
			// stop address is the last one included in the range.
			s += start.ToString("X") + Environment.NewLine;
			s += stop.ToString("X") + Environment.NewLine;
			// Only the command name changes; start and stop are written the same way for both
			// variants.
			if (with_sn)
			{
				s += "*programwsn";
			}
			else
			{
				s += "*program";
			}
			s += Environment.NewLine;
			s += "# END PROGRAMMING" + Environment.NewLine + Environment.NewLine;
			return s;
		}
		
		/// <summary>
		/// Create script part that erases flash
		/// </summary>
		/// <returns>script portion in string type</returns>
		static public string Erase()
		{
			string s = "# BEGIN ERASE" + Environment.NewLine;
			s += "*erase" + Environment.NewLine;
			s += "# END ERASE" + Environment.NewLine + Environment.NewLine;
			return s;
		}

		/// <summary>
		/// Create script part that does blank check
		/// </summary>
		/// <returns>script portion in string type</returns>
		static public string Blank()
		{
			string s = "# BEGIN BLANK CHECK" + Environment.NewLine;
			s += "*blank" + Environment.NewLine;
			s += "# END BLANK CHECK" + Environment.NewLine + Environment.NewLine;
			return s;
		}

		/// <summary>
		/// Create script part that does verifying
		/// </summary>
		/// <returns>script portion in string type</returns>
		static public string Verify()
		{
			string s = "# BEGIN VERIFY" + Environment.NewLine;
			s += "*verify" + Environment.NewLine;
			s += "# END VERIFY" + Environment.NewLine + Environment.NewLine;
			return s;
		}

		//------------------------------- PRIVATE METHODS BELOW ---------------------------------

		/// <summary>
		/// Returns hexadecimal value in decimal from string parameter
		/// </summary>
		/// <param name="s">hex value in string</param>
		/// <returns>hex value in decimal</returns>
		static private int HexToInt(string s)
		{
			// A string that is not valid hex makes Int32.Parse throw instead of returning a value.
			return Int32.Parse(s, System.Globalization.NumberStyles.HexNumber);
		}

		/// <summary>
		/// Returns hexadecimal value with fixed digits as a string
		/// </summary>
		/// <param name="d">value to be converted</param>
		/// <param name="c">fixed digits on return value</param>
		/// <returns>string value of "hex"</returns>
		static private string IntToHex(int d, int c)
		{
			string txt = d.ToString("X");
			// The loop only adds leading zeros and never shortens a value, so with c of 2 the
			// value 10 becomes "0A" and 300 stays "12C".
			while (txt.Length < c)
			{
				txt = "0" + txt;
			}
			return txt;
		}
	}
}
