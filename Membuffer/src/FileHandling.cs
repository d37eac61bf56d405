using System;
using System.Collections;
using System.IO;

namespace Membuffer
{
	/// <summary>
	/// Class for handling reading & writing of data files of different formats
	/// </summary>
	public class FileHandling
	{
		/// <summary>
		/// Shared by every caller and overwritten by each load or save, so it only describes the
		/// most recent call; concurrent callers overwrite each other's result.
		/// </summary>
		protected static ErrorValues LastError_value = ErrorValues.None;

		public enum SupportedFileFormats { IntelHex, Binary, MotorolaS19 }
		public enum ErrorValues { 
			None,					
			FileNotFound,			// Couldn't find file (model load/save)
			ErrorOpeningFile,		// .Net error when opening file (model load/save)
			ErrorReadingFile,		// .Net error when reading data from file (model load/save)
			FileAlreadyExists,		// file already exists
			CouldNotOverwriteFile,  // could not overwrite file
			CouldNotCreateFile,		// .Net error when creating new file for writing (model save)
			ErrorSavingFile,		// .Net error when writing to a file
			InvalidMemoryRange,     // start & stop address don't make sense together (model save)
			NotEnoughSpace,			// not enough space in destination area when loading file

			// Intel Hex File Errors:
			BadHexFile_NoEndOfFileRecord,   // EOF record never found
			BadHexFile_InvalidRecord,		// file contains invalid hex record format
			BadHexFile_BadChecksumOnRecord, // file contains a record whose checksum doesn't match
			BadHexFile_OverlappingRecords,	// file contains > 1 record that overlaps address space with another
			
			// Motorola S19 File Errors:
			BadS19File_NoEndOfFileRecord,	// EOF record never found
			BadS19File_InvalidRecord,		// file contains invalid S19 record format
			BadS19File_BadChecksumOnRecord, // file contains a record whose checksum doesn't match
			BadS19File_OverlappingRecords,	// file contains > 1 record that overlaps address space with another
		};

		/// <summary>
		/// Read a file into memory
		/// </summary>
		/// <param name="Buffer">Memory area containing file contents</param>
		/// <param name="filename">The name of the file to read</param>
		/// <param name="FileFormat">File format of the file</param>
		/// <param name="offset">Address in memory area to start loading the file at</param> 
		/// <returns>Whether or not the action succeeded</returns>
		public static bool LoadFile(ArrayList Buffer, string filename, SupportedFileFormats FileFormat, int offset)
		{
			// does file exist?
			if(File.Exists(filename) == false)
			{
				// A missing file is reported before any format is tried, so the format loaders
				// never see a nonexistent path.
				LastError_value = ErrorValues.FileNotFound;
				return false;
			}
			
			bool retval = false;

			// A format value outside the three cases leaves retval false without touching
			// LastError_value, so LastError still holds the previous call's result.
			switch(FileFormat)
			{
				case SupportedFileFormats.Binary:
					retval = LoadFile_Binary(Buffer, filename, offset);
					break;
				case SupportedFileFormats.IntelHex:
					retval = LoadFile_IntelHex(Buffer, filename, offset);
					break;
				case SupportedFileFormats.MotorolaS19:
					retval = LoadFile_MotoS19(Buffer, filename, offset);
					break;
			}

			return retval;
		}

		/// <summary>
		/// Save a range of memory to a file
		/// </summary>
		/// <param name="Buffer">Memory area containing the file contents</param>
		/// <param name="filename">The name of the file to save</param>
		/// <param name="FileFormat">The format of the file to save</param>
		/// <param name="address_start">Starting address of the range to save</param>
		/// <param name="address_stop">Ending address of the range to save</param>
		/// <param name="should_overwrite">If true, does not return an error if file exists</param>
		/// <returns>true if it saved, false otherwise</returns>
		public static bool SaveFile(ArrayList Buffer, string filename, SupportedFileFormats FileFormat, int address_start, int address_stop, bool should_overwrite)
		{
			// check if we should overwrite
			if(File.Exists(filename) == true)
			{
				// Without overwrite permission an existing file is left untouched and nothing is
				// written.
				if(should_overwrite == false)
				{
					LastError_value = ErrorValues.FileAlreadyExists;
					return false;
				}
				else
				{
					try
					{
						File.Delete(filename);
						// After the delete the file no longer exists, so the recursive call with
						// overwrite false goes straight to the format writer instead of looping.
						return(SaveFile(Buffer, filename, FileFormat, address_start, address_stop, false));
					}
					catch
					{
						// A write error inside the recursive call is reported by that call and
						// returns normally, so this catch only sees exceptions thrown by the
						// delete or by the recursion itself.
						LastError_value = ErrorValues.CouldNotOverwriteFile;
						return false;
					}
				}
			}

			bool retval = false;
			switch(FileFormat)
			{
				case SupportedFileFormats.Binary:
					retval = SaveFile_Binary(Buffer, filename, address_start, address_stop);
					break;
				case SupportedFileFormats.IntelHex:
					retval = SaveFile_IntelHex(Buffer, filename, address_start, address_stop);
					break;
				case SupportedFileFormats.MotorolaS19:
					retval = SaveFile_MotoS19(Buffer, filename, address_start, address_stop);
					break;
			}

			return retval;
		}

		/// <summary>
		/// Get last error result
		/// </summary>
		public static ErrorValues LastError
		{
			get
			{
				return LastError_value;
			}
		}

		//
		// Private methods
		//

		static private bool LoadFile_Binary(ArrayList Buffer, string filename, int offset)
		{
			// open the file, read all bytes, close the file
			FileStream fs = null;
			try
			{
				fs = File.OpenRead(filename);
			}
			catch
			{
				LastError_value = ErrorValues.ErrorOpeningFile;
				return false;
			}
			// The whole file is held in memory at once; fs.Length is a long, so a file over int
			// range fails here before any size check.
			byte[] data = new byte[fs.Length];
			try
			{
				// Reads one byte per call; the return value of Read is ignored, so a short read
				// would leave zeros in data.
				for(int i = 0; i != fs.Length; i++)
					fs.Read(data, i, 1);
				fs.Close();
			}
			catch
			{
				fs.Close();
				LastError_value = ErrorValues.ErrorReadingFile;
				return false;
			}

			// check buffer size
			if(data.Length + offset > Buffer.Count)
			{
				// The buffer is never grown; the file plus offset must fit in the existing Count
				// or nothing is copied.
				LastError_value = ErrorValues.NotEnoughSpace;
				return false;
			}

			// parse file contents into the buffer
			for(int i = 0; i < data.Length; i++)
				Buffer[i + offset] = data[i];

			// success
			LastError_value = ErrorValues.None;
			return true;
		}

		static private bool SaveFile_Binary(ArrayList Buffer, string filename, int address_start, int address_stop)
		{
			// open the file for writing
			FileStream fs = null;
			try
			{
				fs = File.OpenWrite(filename);
			}
			catch
			{
				LastError_value = ErrorValues.CouldNotCreateFile;
				return false;
			}

			// now write the bytes from memory
			try
			{
				byte[] data = new byte[1];
				// Both bounds are inclusive: start 0x10 and stop 0x1F write 16 bytes. Stop below
				// start writes an empty file and still reports success.
				long length = address_stop - address_start + 1;
				int idx = address_start;
				while(length > 0)
				{
					// Null marks a buffer cell that was never loaded; meeting one aborts the save
					// and removes the partial file.
					if(Buffer[idx] == null)
						throw new Exception();
					data[0] = (byte)(Buffer[idx]);
					fs.Write(data, 0, 1);
					length--;
					idx++;
				}
				// close the file
				fs.Close();
			}
			catch
			{
				// error writing to file, close and delete it, return false
				try
				{
					// Close and Delete are each guarded on their own so a failure in one does not
					// stop the other or replace the error code.
					fs.Close();
				}catch{};
				try
				{
					File.Delete(filename);
				}catch{};
				LastError_value = ErrorValues.ErrorSavingFile;
				return false;
			}

			// success
			LastError_value = ErrorValues.None;
			return true;
		}

		static private bool LoadFile_IntelHex(ArrayList Buffer, string filename, int offset)
		{
			// open the file and read all lines
			TextReader tr = null;
			try
			{
				tr = File.OpenText(filename);
			}
			catch
			{
				LastError_value = ErrorValues.ErrorOpeningFile;
				return false;
			}
			// read all the lines
			ArrayList hex_records = new ArrayList();
			// Collected as a ushort but never used after the read loop.
			ushort max_address = 0;
			do
			{
				// read a line from the input file
				string line = "";
				try
				{
					// Lines are read until the type 1 record; anything after it is ignored, and a
					// file that ends first fails with NoEndOfFileRecord.
					line = tr.ReadLine();
				}
				catch
				{
					// close and fail
					tr.Close();
					LastError_value = ErrorValues.ErrorReadingFile;
					return false;
				}
				if(line == null)
				{
					// close and fail
					tr.Close();
					LastError_value = ErrorValues.BadHexFile_NoEndOfFileRecord;
					return false;
				}
				// start parsing the line assuming it's a hex format record
				HexRecord HR = new HexRecord();
				try
				{
					// record mark starts at idx 0, but we need 1,2
					HR.length = (byte)HexToInt(line.Substring(1,2));
					// record mark address starts at idx 1, but we need 3,4,5,6
					HR.address = (ushort)HexToInt(line.Substring(3,4));
					// record mark type starts at idx 4, but we need 7,8
					HR.type = (byte)HexToInt(line.Substring(7,2));
					if(HR.length > 0)
					{
						// record mark data starts at idx 5, but we need 9 through (HR.length)*2
						string data = line.Substring(9, HR.length * 2);
						HR.data = new byte[HR.length];
						for(int i = 0; i < HR.length; i++)
							HR.data[i] = (byte)HexToInt(data.Substring(i*2, 2));
					}
					// The checksum is taken from everything after the data, so trailing characters
					// on the line make the parse throw and the record is rejected.
					HR.checksum = (byte)HexToInt(line.Substring(9 + (HR.length*2)));
					hex_records.Add(HR);
				}
				catch
				{
					// close and fail
					tr.Close();
					LastError_value = ErrorValues.BadHexFile_InvalidRecord;
					return false;
				}
				// keep track of greatest address endpoint
				if(HR.address > max_address)
					max_address = HR.address;

				// if we're at the end-or-file record, end the read loop
				if(HR.type == 1)
					break;

				// verify checksum says it's ok
				int checksum = 0;
				// Sums byte pairs from the count field up to but not including the checksum pair.
				// Intel HEX checksum is the two's complement of the low byte: a sum of 0x1F4 gives
				// low byte 0xF4 and checksum 0x0C.
				for(int i = 1; i < line.Length-2; i+=2)
					checksum += HexToInt(line.Substring(i,2));
				ushort sum = (ushort)checksum;
				byte lsb = (byte)(sum % 256);
				lsb = (byte)(~lsb + 1);
				
				// must perfectly match or this record is bad
				if(lsb != HR.checksum)
				{
					// close and fail
					tr.Close();
					LastError_value = ErrorValues.BadHexFile_BadChecksumOnRecord;
					return false;
				}
			}
			while(true);
			tr.Close();

			// create a tmp area to store the contents
			ArrayList tmp = new ArrayList(Buffer.Count);
			for(int i = 0; i < Buffer.Count; i++)
				tmp.Add(null);

			// now we need to process all the records.  
			// while processing, we need to verify none overlap, and none exceed buffer size
			int base_address = 0;
			for(int i = 0; i < hex_records.Count; i++)
			{
				// keep track of overlaps here, with "null" as "never written to"

				// grab one of the parsed records
				HexRecord HR = (HexRecord)hex_records[i];

				// extended segment (2) and extended linear (4) address records set the base of the
				// data records after them; only data records (0) go into the buffer
				if((HR.type == 2 || HR.type == 4) && HR.length == 2)
					base_address = ((HR.data[0] << 8) | HR.data[1]) << (HR.type == 2 ? 4 : 16);
				if(HR.type != 0)
					continue;
				
				// loop over its data
				for(int j = 0; j < HR.length; j++)
				{
					// ensure the data fits
					if(base_address + HR.address + offset + j >= Buffer.Count)
					{
						LastError_value = ErrorValues.NotEnoughSpace;
						return false;
					}
					// check for overlap
					if(tmp[base_address + HR.address + offset + j] != null)
					{
						LastError_value = ErrorValues.BadHexFile_OverlappingRecords;
						return false;
					}
					// if it made it through the checks, write it into the dest now & continue
					tmp[base_address + HR.address + offset + j] = HR.data[j];
				}
			}

			// now we purged all questionable areas
			// let's finally overwrite the Buffer with the values we have written (only if they write to the buffer)
			for(int i = 0; i < Buffer.Count; i++)
				if(tmp[i] != null)
					Buffer[i] = tmp[i];

			// success
			LastError_value = ErrorValues.None;
			return true;
		}

		static private bool SaveFile_IntelHex(ArrayList Buffer, string filename, int address_start, int address_stop)
		{
			// open the file for writing
			TextWriter tw = null;
			try
			{
				tw = new StreamWriter(filename);
			}
			catch
			{
				LastError_value = ErrorValues.ErrorOpeningFile;
				return false;
			}

			// write out records, assuming null isn't found in this range
			int addr = address_start;
			while(addr <= address_stop)
			{
				// if a null or the buffer end is encountered, this source range is invalid to save
				if(addr >= Buffer.Count || Buffer[addr] == null)
				{
					// close and delete bogus file
					tw.Close();
					try
					{
						File.Delete(filename);
					}
					catch
					{
					}
					// fail
					LastError_value = ErrorValues.ErrorSavingFile;
					return false;
				}

				// see how many bytes we can hold on a line
				string data = "";
				int i;
				// At most 255 data bytes per record, the largest a one-byte count holds. The loop
				// stops early at the range end, at a null cell or at the buffer end, and the next
				// pass then finds that cell and aborts the save.
				for(i = 0; i < 0xFF; i++)
				{
					// must break out if we hit the end of our area
					if(i + addr > address_stop)
						break;
					// null or the buffer end is invalid, file can't be saved
					if(addr+i >= Buffer.Count || Buffer[addr+i] == null)
						break;
					// save it in the string
					data += IntToHex((byte)(Buffer[addr+i]), 2);
				}
				string size = IntToHex(i, 2);
				// Only four hex digits fit the address field; addresses above 0xFFFF produce more
				// digits and a malformed line.
				string address = IntToHex(addr, 4);

				// do a checksum on the line (backwards of how we do it in loading)
				int checksum = 0;
				for(int j = 0; j < data.Length; j += 2)
					checksum += HexToInt(data.Substring(j,2));
				// The record type is 00, so it adds nothing to the sum and is left out.
				checksum += HexToInt(size);
				checksum += HexToInt(address.Substring(0,2));
				checksum += HexToInt(address.Substring(2,2));
				ushort sum = (ushort)checksum;
				byte lsb = (byte)(sum % 256);
				lsb = (byte)(~lsb + 1);
				string csum = IntToHex(lsb, 2);

				// build a string out of them
				string line = ":" + size + address + "00" + data + csum;

				// write this data to the hex file
				try
				{
					tw.WriteLine(line);
				}
				catch
				{
					// close and delete bogus file
					tw.Close();
					try
					{
						File.Delete(filename);
					}
					catch
					{
					}
					// fail
					LastError_value = ErrorValues.ErrorSavingFile;
					return false;
				}
				// move down to the next section
				addr += i;
			}

			// make the end of file record
			try
			{
				// Standard Intel HEX end record: count 00, address 0000, type 01, checksum FF.
				tw.WriteLine(":00000001FF");
			}
			catch
			{
				// close and delete bogus file
				tw.Close();
				try
				{
					File.Delete(filename);
				}
				catch
				{
				}
				// fail
				LastError_value = ErrorValues.ErrorSavingFile;
				return false;
			}

			// close and save the file
			tw.Close();

			// success
			LastError_value = ErrorValues.None;
			return true;
		}

		/// <summary>
		/// Load a Motorola S-record file into memory
		/// </summary>
		/// <param name="Buffer">Model which data will be loaded into.</param>
		/// <param name="filename">Name and path of file to be loaded.</param>
		/// <param name="offset">Address of model which image will be loaded to.</param>
		/// <returns>Whether or not the action succeeded</returns>
		public static bool LoadFile_MotoS19(ArrayList Buffer, string filename, int offset)
		{
			// open the file and read all lines
			TextReader tr = null;
			try
			{
				tr = File.OpenText(filename); //Open source file
			}
			catch
			{
				LastError_value = ErrorValues.ErrorOpeningFile;
				return false;
			}
			// read all the lines
			ArrayList S_records = new ArrayList();
			int max_address = 0;
			do
			{
				// read a line from the input file
				string line = "";
				try
				{
					line = tr.ReadLine();
				}
				catch
				{
					// close and fail
					tr.Close();
					LastError_value = ErrorValues.ErrorReadingFile;
					return false;
				}
				if(line == null)
				{
					// close and fail
					tr.Close();
					LastError_value = ErrorValues.BadS19File_NoEndOfFileRecord;
					return false;
				}
				// start parsing the line assuming it's a hex format record
				SRecord SR = new SRecord();
				try
				{
					// record mark starts at idx 0, but we need 1
					SR.type = (byte)HexToInt(line.Substring(1,1));
					// record mark byte count starts at idx 1, but we need 2,3
					//  remember that length includes the checksum byte, so subtract that out immediately
					SR.length = (byte)(HexToInt(line.Substring(2,2)) - 1);
					if(SR.type == 1)
					{
						// we've got 16 bit addresses.

						// length includes only the address bytes, and the checksum.  So subtract 2 for the 16bit address bytes
						SR.length = (byte)(SR.length - 2);

						// record mark start address starts at idx 4, but we need 4, 5, 6, 7
						SR.address = HexToInt(line.Substring(4, 4));
						
						// record mark data starts at idx 8, but we need 8 through (SR.length)*2
						string data = line.Substring(8, SR.length * 2);
						SR.data = new byte[SR.length];
						for(int i = 0; i < SR.length; i++)
							SR.data[i] = (byte)HexToInt(data.Substring(i*2, 2));
						SR.checksum = (byte)HexToInt(line.Substring(8 + (SR.length*2),2));
						S_records.Add(SR);
					}
					else if(SR.type == 2)
					{
						// we've got 24 bit addresses.
						// length includes only the address bytes, and the checksum.  So subtract 3 for the 24bit address bytes
						SR.length = (byte)(SR.length - 3);

						// record mark start address starts at idx 4, but we need 4 through 9
						SR.address = HexToInt(line.Substring(4, 6));

						// record mark data starts at idx 10, but we need 10 through (SR.length)*2
						string data = line.Substring(10, SR.length * 2);
						SR.data = new byte[SR.length];
						for(int i = 0; i < SR.length; i++)
							SR.data[i] = (byte)HexToInt(data.Substring(i*2, 2));
						SR.checksum = (byte)HexToInt(line.Substring(10 + (SR.length*2),2));
						S_records.Add(SR);
					}
					else if(SR.type == 3)
					{
						SR.length = (byte)(SR.length - 4);

						// record mark start address starts at idx 4, but we need 4 through 11
						SR.address = HexToInt(line.Substring(4, 8));
						
						// record mark data starts at idx 12, but we need 12 through (SR.length)*2
						string data = line.Substring(12, SR.length * 2);
						SR.data = new byte[SR.length];
						for(int i = 0; i < SR.length; i++)
							SR.data[i] = (byte)HexToInt(data.Substring(i*2, 2));
						SR.checksum = (byte)HexToInt(line.Substring(12 + (SR.length*2),2));
						S_records.Add(SR);
					}
				}
				catch
				{
					// close and fail
					tr.Close();
					LastError_value = ErrorValues.BadS19File_InvalidRecord;
					return false;
				}
				// keep track of greatest address endpoint
				if(SR.address > max_address)
					max_address = SR.address;

				// if we're at an end-or-file record (S9, S8 or S7 for 16, 24 or 32 bit addresses), end the read loop
				if(SR.type >= 7 && SR.type <= 9)
					break;

				// verify checksum says it's ok
				if(SR.type >= 1 && SR.type <= 3)
				{
					int checksum = 0;
					// Starts at index 2 so the count byte is included and the S and type
					// characters are not. An S-record checksum is the one's complement of the low
					// byte of the sum, unlike the two's complement used for Intel HEX.
					for(int i = 2; i < line.Length-2; i+=2)
						checksum += HexToInt(line.Substring(i,2)); //add up all byte values, not counting checksum
					ushort sum = (ushort)checksum;
					byte lsb = (byte)(sum % 256); //grab LSB
					lsb = (byte)~lsb; //flip LSB
				
					// must perfectly match or this record is bad
					if(lsb != SR.checksum)
					{
						// close and fail
						tr.Close();
						LastError_value = ErrorValues.BadS19File_BadChecksumOnRecord;
						return false;
					}
				}
			}
			while(true);
			tr.Close();

			// create a tmp area to store the contents
			ArrayList tmp = new ArrayList(Buffer.Count);
			for(int i = 0; i < Buffer.Count; i++)
				tmp.Add(null);

			// now we need to process all the records.  
			// while processing, we need to verify none overlap, and none exceed buffer size
			for(int i = 0; i < S_records.Count; i++)
			{
				// keep track of overlaps here, with "null" as "never written to"

				// grab one of the parsed records
				SRecord SR = (SRecord)S_records[i];

				// loop over its data
				for(int j = 0; j < SR.length; j++)
				{
					// ensure the data fits
					if(SR.address + offset + j >= Buffer.Count)
					{
						LastError_value = ErrorValues.NotEnoughSpace;
						return false;
					}
					// check for overlap
					if(tmp[SR.address + offset + j] != null)
					{
						LastError_value = ErrorValues.BadS19File_OverlappingRecords;
						return false;
					}
					// if it made it through the checks, write it into the dest now & continue
					tmp[SR.address + offset + j] = SR.data[j];
				}
			}

			// now we purged all questionable areas
			// let's finally overwrite the Buffer with the values we have written (only if they write to the buffer)
			for(int i = 0; i < Buffer.Count; i++)
				if(tmp[i] != null)
					Buffer[i] = tmp[i];

			// success
			LastError_value = ErrorValues.None;
			return true;
		}

		private static bool SaveFile_MotoS19(ArrayList Buffer, string filename, int address_start, int address_stop)
		{
			// open the file for writing
			TextWriter tw = null;
			try
			{
				tw = new StreamWriter(filename);
			}
			catch
			{
				LastError_value = ErrorValues.ErrorOpeningFile;
				return false;
			}

			// write out records, assuming null isn't found in this range
			int addr = address_start;
			while(addr <= address_stop)
			{
				// if a null or the buffer end is encountered, this source range is invalid to save
				if(addr >= Buffer.Count || Buffer[addr] == null)
				{
					// close and delete bogus file
					tw.Close();
					try
					{
						File.Delete(filename);
					}
					catch
					{
					}
					// fail
					LastError_value = ErrorValues.ErrorSavingFile;
					return false;
				}

				// see how many bytes we can hold on a line
				string data = "";
				int i;
				// Caps each record at 64 data bytes; with 4 address bytes and 1 checksum byte the
				// count field stays within one byte.
				for(i = 0; i < 0x40; i++)
				{
					// must break out if we hit the end of our area
					if(i + addr > address_stop)
						break;
					// null or the buffer end is invalid, file can't be saved
					if(addr+i >= Buffer.Count || Buffer[addr+i] == null)
						break;
					// save it in the string
					data += IntToHex((byte)(Buffer[addr+i]), 2);
				}
				// Count = data bytes + 4 address bytes + 1 checksum byte, so a full 64-byte record
				// gives 0x45.
				string size = IntToHex(5 + i, 2); //bytes remaining in this record, plus bytes in the check sum, since we are using
				// the S3 record structure
				string address = IntToHex(addr, 8);

				// do a checksum on the line (backwards of how we do it in loading)
				int checksum = 0;
				string check_me = size + address + data;
				for(int j = 0; j < check_me.Length; j += 2)
					checksum += HexToInt(check_me.Substring(j,2));

				ushort sum = (ushort)checksum;
				byte lsb = (byte)(sum % 256);
				lsb = (byte)~lsb;
				string csum = IntToHex(lsb, 2);

				// build a string out of them
				string line = "S3" + size + address + data + csum;
				// write this data to the hex file
				try
				{
					tw.WriteLine(line);
				}
				catch
				{
					// close and delete bogus file
					tw.Close();
					try
					{
						File.Delete(filename);
					}
					catch
					{
					}
					// fail
					LastError_value = ErrorValues.ErrorSavingFile;
					return false;
				}
				// move down to the next section
				addr += i;
			}

			// make the end of file record
			try
			{
				// S9 end record with a 16-bit address of zero; count 03 and checksum FC are the
				// one's complement of 0x03.
				tw.WriteLine("S9030000FC");
			}
			catch
			{
				// close and delete bogus file
				tw.Close();
				try
				{
					File.Delete(filename);
				}
				catch
				{
				}
				// fail
				LastError_value = ErrorValues.ErrorSavingFile;
				return false;
			}

			// close and save the file
			tw.Close();

			// success
			LastError_value = ErrorValues.None;
			return true;
		}
		//
		// Helper methods
		//

		// parses a hex string into a number
		static private int HexToInt(string s)
		{
			// Throws FormatException on any non-hex character; the record parsers rely on this to
			// reject bad lines.
			return int.Parse(s, System.Globalization.NumberStyles.HexNumber);
		}
		// formats a complete Hex string for a number with the specified number of characters
		static private string IntToHex(int d, int c)
		{
			// Pads but never truncates, so a value wider than c digits yields a longer string.
			string s = d.ToString("X");
			while(s.Length < c)
				s = "0" + s;
			return s;
		}

		// structure used when parsing hex file records
		struct HexRecord
		{
			public byte length;
			public ushort address;
			public byte type;
			public byte[] data;
			public byte checksum;
		}
		struct SRecord
		{
			public byte type;
			public byte length;
			public int address;
			public byte[] data;
			public byte checksum;
		}
	}
}
