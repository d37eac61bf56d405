using System;
using System.Collections;
using System.Text;

namespace Membuffer
{
	/// <summary>
	/// A collection of methods that perform global operations on the entire buffer
	///  such as adjusting the offset.
	/// </summary>
	public class BufferActions
	{
		protected static ErrorValues LastError_value = ErrorValues.None;
		
		public enum ErrorValues { 
			None,							// All is well
			OperationExceedsBufferRange,	// arguments specified cause an attempt to access beyond the range of the buffer
			InvalidAddress					// address specified was not valid (was to a null area of memory)
		};

		/// <summary>
		/// Copy memory within a model
		/// </summary>
		/// <param name="Buffer">Memory area to copy within</param>
		/// <param name="address_start">Starting address to copy memory from</param>
		/// <param name="address_stop">Ending address to copy memory from</param>
		/// <param name="address_target">Address to begin copying memory to</param>
		/// <returns>True if successful, false otherwise</returns>
		public static bool Copy(ArrayList Buffer, int address_start, int address_stop, int address_target)
		{
			// prepare a buffer to hold the results of the move
			int length = address_stop - address_start + 1;
			// Rejects a negative target, a reversed range and a source that falls outside the
			// buffer.
			if(address_target < 0 || 
				address_stop < address_start ||
				address_start < 0 ||
				address_stop >= Buffer.Count)
			{
				LastError_value = ErrorValues.InvalidAddress;
				return false;
			}
			// The whole destination must fit; no partial copy is made.
			if(address_target + length > Buffer.Count)
			{
				LastError_value = ErrorValues.OperationExceedsBufferRange;
				return false;
			}
			// Snapshotting the source first makes overlapping ranges copy correctly in either
			// direction, like memmove.
			ArrayList data = new ArrayList(length);
			for(int idx = address_start; idx <= address_stop; idx++)
				data.Add(Buffer[idx]);
			for(int j = 0; j < length; j++)
				Buffer[address_target + j] = data[j];

			// success
			LastError_value = ErrorValues.None;
			return true;
		}

		/// <summary>
		/// Fill memory range with bytes
		/// </summary>
		/// <param name="Buffer">Memory area containing address range to fill</param>
		/// <param name="address_start">Lower bound of memory range in memory area</param>
		/// <param name="address_stop">Upper bound of memory range in memory area</param>
		/// <param name="data">Array of bytes to write to model to fill memory range</param>
		/// <returns>TRUE if successful, FALSE if failure</returns>
		public static bool Fill(ArrayList Buffer, int address_start, int address_stop, byte[] data)
		{
			// Ensure addresses are reasonable and buffer has a valid destination at that address
			if(address_stop < address_start || 
				address_start < 0 ||
				address_stop >= Buffer.Count)
			{
				LastError_value = ErrorValues.InvalidAddress;
				return false;
			}

			// iterate over these memory addresses
			int idx = 0;
			// The pattern repeats from its first byte: data "AB" over five cells gives A B A B A.
			// An empty array makes the modulo throw DivideByZeroException.
			for(int count = address_start; count <= address_stop; count++)
				Buffer[count] = data[(idx++) % data.Length];

			// success
			LastError_value = ErrorValues.None;
			return true;
		}

		/// <summary>
		/// Fill memory range with a single byte
		/// </summary>
		/// <param name="Buffer">Memory area containing address range to fill</param>
		/// <param name="address_start">Lower bound of memory range to fill with specified byte</param>
		/// <param name="address_stop">Upper bound of memory range to fill with specified byte</param>
		/// <param name="data">Byte to write to memory to fill memory range</param>
		/// <returns>TRUE if successful, FALSE if failure</returns>
		public static bool Fill(ArrayList Buffer, int address_start, int address_stop, byte data)
		{
			byte[] arr = new byte[1];
			arr[0] = data;
			return Fill(Buffer, address_start, address_stop, arr);
		}

		/// <summary>
		/// Fill memory range with an ACSII string
		/// </summary>
		/// <param name="Buffer">Memory area containing address range to fill</param>
		/// <param name="address_start">Lower bound of memory range to fill with specified ASCII string</param>
		/// <param name="address_stop">Upper bound of memory range to fill with specified ASCII string</param>
		/// <param name="text">ASCII string to write to model to fill memory range</param>
		/// <returns>True if successful, false otherwise</returns>
		public static bool Fill(ArrayList Buffer, int address_start, int address_stop, string text)
		{
			ASCIIEncoding enc = new ASCIIEncoding();
			// Characters outside ASCII are encoded as '?'.
			byte[] arr = enc.GetBytes(text);
			return Fill(Buffer, address_start, address_stop, arr);
		}

		/// <summary>
		/// Fill memory range with bytes, from a specified starting address
		/// </summary>
		/// <param name="Buffer">Memory area containing address range to fill</param>
		/// <param name="address_start">Address to begin filling model with specified bytes</param>
		/// <param name="data">Byte array to write to model beginning at address_start</param>
		/// <returns>True if successful, false otherwise</returns>
		public static bool Fill(ArrayList Buffer, int address_start, byte[] data)
		{
			// The range ends at the last byte of data, so an empty array gives stop below start
			// and fails as InvalidAddress.
			return Fill(Buffer, address_start, (address_start + data.Length - 1), data);
		}
		/// <summary>
		/// Fill memory range with ascii string, from specified starting address
		/// </summary>
		/// <param name="Buffer">Memory area containing address range to fill</param>
		/// <param name="address_start">Address to begin filling model with specified ASCII string</param>
		/// <param name="text">ASCII string to write to model beginning at address_start</param>
		/// <returns>True if successful, false otherwise</returns>
		public static bool Fill(ArrayList Buffer, int address_start, string text)
		{
			ASCIIEncoding enc = new ASCIIEncoding();
			byte[] arr = enc.GetBytes(text);
			return Fill(Buffer, address_start, arr);
		}

		/// <summary>
		/// Gives access to the last error value generated
		/// </summary>
		public static ErrorValues LastError
		{
			get
			{
				return LastError_value;
			}
		}

	
		/// <summary>
		/// Computes checksum for given data set.
		/// </summary>
		/// <param name="D">ArrayList containing all bytes to compute checksum for, incluing reserved memory.</param>
		/// <returns>32-bit sum of all bytes.</returns>
		public static uint ComputeChecksumOld(ArrayList D)
		{
			uint checksum = 0;
			// SUM memory locations into 32 bit number
			for(int i = 0; i < D.Count; i++)
			{
				// Unboxing requires every element to be a boxed byte; a null or unloaded cell
				// throws instead of being skipped.
				byte data = (byte)D[i];
				// The unsigned total wraps past 0xFFFFFFFF without error.
				checksum += data;		
			}
	
			return checksum ;
		}

		public static ushort ComputeChecksumCRC16(ArrayList D)
		{
			// 0xA001 is the bit-reversed form of 0x8005, the reflected CRC-16 polynomial processed
			// least significant bit first.
			ushort poly = 0xA001; //binary representation: 1010,0000,0000,0001
			ushort[] tbl = new ushort[256];
			ushort i;
			ushort w;
			ushort value;

			// Builds the 256-entry table on every call before processing any data.
			for (value=0 ;value<256 ;value++ )
			{
				w = 0;
				i = value;
				for (byte nbits=0 ;nbits<8 ;nbits++ )
				{
					if( ((w ^ i) & 1) != 0)
					{
						w = (ushort)((w >> 1) ^ poly);
					}
					else
					{
						w = (ushort)((w >> 1));
					}
					i = (ushort)(i >> 1);
				}
				tbl[value] = w;
			}

			// The CRC starts at zero with no final XOR; an empty buffer returns 0.
			ushort crc = 0;
			for (int idx = 0; idx < D.Count; idx++)
			{
				// Only the low byte of the running CRC is mixed with the input byte to choose the
				// table entry.
				value = (byte)(crc ^ (byte)D[idx]);
				crc = (ushort)((crc >> 8) ^ tbl[value]);
			}
			return crc;
		}
	}
}
