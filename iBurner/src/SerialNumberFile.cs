using System;
using System.Globalization;
using System.IO;

namespace iBurner
{
	/// <summary>
	/// The serial number that PROGRAMWSN stamps into the buffer, kept in sn.txt in the current
	/// directory as three lines: the number (decimal digits), the buffer address (hex) and the
	/// size (decimal, the count of digits stamped).
	/// </summary>
	class SerialNumberFile
	{
		const string filename = "sn.txt";
		long number;
		public string SN;
		public int Address;
		public int Size;

		public bool Read()
		{
			try
			{
				string[] lines = File.ReadAllLines(filename);
				number = Int64.Parse(lines[0], NumberStyles.None);
				Address = Int32.Parse(lines[1], NumberStyles.HexNumber);
				Size = Int32.Parse(lines[2], NumberStyles.None);
			}
			catch
			{
				return false;
			}
			SN = number.ToString("D" + Size);
			return true;
		}

		public void Increment()
		{
			number++;
			SN = number.ToString("D" + Size);
		}

		public void Write()
		{
			File.WriteAllLines(filename, new string[] { SN, Address.ToString("X"), Size.ToString() });
		}
	}
}
