using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using EEPROMLibrary;
using I2C_Programmer;
using iBurner;
using MCC.iPort;
using Membuffer;
using Xunit;

namespace Tests
{
	public class ScriptAuthoringTests
	{
		[Fact]
		public void AuthoredScriptRunsInIbrun()
		{
			Ibrun ib = new Ibrun();
			ArrayList image = new ArrayList(Enumerable.Range(0, 256).Select(i => (object)(byte)i).ToArray());
			// Saving without overwrite succeeds only because this path does not exist yet.
			Assert.True(FileHandling.SaveFile(image, ib.In("image.hex"), FileHandling.SupportedFileFormats.IntelHex, 0, 255, false));
			string script = "IBS 2" + Environment.NewLine
				+ ScriptAuthoring.Configure(1, 0x7E, 0xA2, iPortAFM.BaudRateValue.BAUD_115200, 2, "Atmel", "24C02")
				+ ScriptAuthoring.LoadFile("image.hex", FileHandling.SupportedFileFormats.IntelHex, 0)
				+ ScriptAuthoring.Message("Insert the board") + ScriptAuthoring.Pause() + ScriptAuthoring.Beep()
				+ ScriptAuthoring.Erase() + ScriptAuthoring.Blank() + ScriptAuthoring.Program(0, 0xFF, false) + ScriptAuthoring.Verify();
			Assert.Equal(0, ib.Run(script, "x"));
			foreach (string line in new[] { "BAUD: 115.2", "EADDRESS: A2", "File Load SUCCESSFUL [image.hex, hex, 0x0]", "MSG: Insert the board",
				"PAUSE: Script Continued By User.", "Program EEPROM [0x0...0xFF]", "EEPROM Verify SUCCESSFUL", "Script Processing Complete" })
				Assert.Contains(line, ib.Output);
		}
	}

	public class DeviceLibraryTests
	{
		static readonly string Shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceLibrary.xml");

		static TextualDeviceDescription Chip(string size)
		{
			TextualDeviceDescription t = new TextualDeviceDescription();
			t.size_total = size;
			t.size_page = "64 byte";
			t.size_address = "2 byte";
			t.banks = "1";
			t.byteordering = "LSB, MSB";
			t.maxspeed = "1000 khz";
			return t;
		}

		[Fact]
		public void ShippedCatalogueDescribesEachChip()
		{
			DeviceLibrary D = new DeviceLibrary();
			Assert.True(D.Load(Shipped));
			Assert.Equal(new[] { "Atmel", "Microchip" }, D.GetManufacturers());
			Assert.DoesNotContain("", D.GetChips("Atmel"));
			NumericalDeviceDescription n = D.GetChip_Numerical("Atmel", "24C16");
			Assert.Equal(new[] { 2048, 16, 1, 8, 400 }, new[] { n.size_total, n.size_page, n.size_address, n.banks, n.maxspeed });
			Assert.False(n.littleendian);
			Assert.Equal(32768, D.GetChip_Numerical("Microchip", "24LC256").size_total);
			Assert.Equal(1, D.GetChip_Numerical("Atmel", "24C99").size_total);
		}

		[Fact]
		public void AddSaveMergeAndRemoveChips()
		{
			string file = Path.GetTempFileName();
			DeviceLibrary mine = new DeviceLibrary();
			Assert.True(mine.AddChip("Example", "24X512", Chip("512 kbit"), false));
			// Adding an existing chip id fails unless the last argument allows replacing it.
			Assert.False(mine.AddChip("Example", "24X512", Chip("1 kbit"), false));
			Assert.True(mine.AddChip("Example", "24X512", Chip("64 kbyte"), true));
			Assert.True(mine.Save(file));
			Assert.Equal(ErrorValues.None, mine.LastError);

			DeviceLibrary D = new DeviceLibrary();
			D.Load(Shipped);
			DeviceLibrary saved = new DeviceLibrary();
			Assert.True(saved.Load(file));
			D.Merge(saved, false);
			// Merged manufacturers are appended after the existing ones.
			Assert.Equal(new[] { "Atmel", "Microchip", "Example" }, D.GetManufacturers());
			NumericalDeviceDescription n = D.GetChip_Numerical("Example", "24X512");
			// 65536 is the "64 kbyte" entry, proving the third AddChip replaced the first.
			Assert.Equal(65536, n.size_total);
			// Byte ordering "LSB, MSB" reads as little-endian; 24C16 with false shows the other
			// ordering.
			Assert.True(n.littleendian);
			Assert.Equal("1000 khz", D.GetChip_Textual("Example", "24X512").maxspeed);

			D.RemoveChip("Example", "24X512");
			// Removing the last chip of a manufacturer removes the manufacturer too.
			Assert.Equal(new[] { "Atmel", "Microchip" }, D.GetManufacturers());
		}

		[Fact]
		public void LoadAndSaveReportTheirErrors()
		{
			DeviceLibrary D = new DeviceLibrary();
			Assert.False(D.Load("/nonexistent/DeviceLibrary.xml"));
			Assert.Equal(ErrorValues.FileNotFound, D.LastError);
			string bad = Path.GetTempFileName();
			File.WriteAllText(bad, "<DeviceLibrary>");
			Assert.False(D.Load(bad));
			Assert.Equal(ErrorValues.CannotLoadFile, D.LastError);
			// An empty library refuses to save.
			Assert.False(new DeviceLibrary().Save(bad));
			// Saving to a directory path fails with CannotSaveFile.
			Assert.False(D.Save(Path.GetTempPath()));
			Assert.Equal(ErrorValues.CannotSaveFile, D.LastError);
		}

		[Fact]
		public void CommentsInsideAManufacturerAreNoChips()
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, "<DeviceLibrary><manufacturer id=\"Example\"><!-- note --><chip id=\"24X02\" size=\"2 kbit\" banks=\"1\" pagesize=\"8 byte\""
				+ " addresswidth=\"1 byte\" byteordering=\"MSB, LSB\" maximumspeed=\"400 khz\"/></manufacturer></DeviceLibrary>");
			DeviceLibrary commented = new DeviceLibrary();
			Assert.True(commented.Load(file));
			// An XML comment inside a manufacturer loads as a chip with an empty id; Merge drops
			// it.
			Assert.Equal(new[] { "", "24X02" }, commented.GetChips("Example"));
			Assert.Equal(256, commented.GetChip_Numerical("Example", "24X02").size_total);
			DeviceLibrary D = new DeviceLibrary();
			D.Merge(commented, false);
			Assert.Equal(new[] { "24X02" }, D.GetChips("Example"));
		}

		/// <summary>
		/// kbit and mbit are 1024 and 1048576 bits divided by 8; an unknown unit or no unit gives
		/// -1.
		/// </summary>
		[Theory]
		[InlineData("2 kbit", 256)]
		[InlineData("1 mbit", 131072)]
		[InlineData("2 kbyte", 2048)]
		[InlineData("1 mbyte", 1048576)]
		[InlineData("3 byte", 3)]
		[InlineData("5 kword", -1)]
		[InlineData("512", -1)]
		public void SizesConvertByTheirUnit(string size, int bytes)
		{
			DeviceLibrary D = new DeviceLibrary();
			D.AddChip("Example", "chip", Chip(size), false);
			Assert.Equal(bytes, D.GetChip_Numerical("Example", "chip").size_total);
		}
	}

	public class FileHandlingTests
	{
		static ArrayList Buffer(int count, byte fill)
		{
			return new ArrayList(Enumerable.Repeat((object)fill, count).ToArray());
		}

		[Theory]
		[InlineData(FileHandling.SupportedFileFormats.IntelHex, ":0400000001020304F2", ":00000001FF")]
		[InlineData(FileHandling.SupportedFileFormats.MotorolaS19, "S3090000000001020304EC", "S9030000FC")]
		public void SavesRecordsWithTheirChecksums(FileHandling.SupportedFileFormats format, string record, string end)
		{
			string file = Path.GetTempFileName();
			ArrayList B = new ArrayList(new object[] { (byte)1, (byte)2, (byte)3, (byte)4 });
			Assert.True(FileHandling.SaveFile(B, file, format, 0, 3, true));
			Assert.Equal(new[] { record, end }, File.ReadAllLines(file));
		}

		[Theory]
		[InlineData(FileHandling.SupportedFileFormats.Binary)]
		[InlineData(FileHandling.SupportedFileFormats.IntelHex)]
		[InlineData(FileHandling.SupportedFileFormats.MotorolaS19)]
		public void SavedImageLoadsBackAtItsOffset(FileHandling.SupportedFileFormats format)
		{
			string file = Path.GetTempFileName();
			ArrayList B = new ArrayList(Enumerable.Range(0, 600).Select(i => (object)(byte)(i * 3)).ToArray());
			// Only 0..299 is saved, and 300 bytes at offset 100 exactly fill the 400-byte buffer.
			Assert.True(FileHandling.SaveFile(B, file, format, 0, 299, true));
			ArrayList loaded = Buffer(400, 0xFF);
			Assert.True(FileHandling.LoadFile(loaded, file, format, 100));
			Assert.Equal(B.GetRange(0, 300).ToArray(), loaded.GetRange(100, 300).ToArray());
			// Cells before the offset keep their old value.
			Assert.Equal((byte)0xFF, loaded[99]);
		}

		[Theory]
		[InlineData(FileHandling.SupportedFileFormats.MotorolaS19, "S20800011001020304DC\nS804000000FB")]
		[InlineData(FileHandling.SupportedFileFormats.MotorolaS19, "S3090000011001020304DB\nS70500000000FA")]
		[InlineData(FileHandling.SupportedFileFormats.IntelHex, ":020000040000FA\n:0401100001020304E1\n:0400000500000100F6\n:00000001FF")]
		[InlineData(FileHandling.SupportedFileFormats.IntelHex, ":020000020010EC\n:0400100001020304E2\n:0400000300000100F8\n:00000001FF")]
		public void AddressAndEndRecordsOfEachWidthLoad(FileHandling.SupportedFileFormats format, string content)
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, content);
			ArrayList B = Buffer(0x200, 0xFF);
			Assert.True(FileHandling.LoadFile(B, file, format, 0));
			// Each content puts bytes 1..4 at 0x110..0x113 through a different address form:
			// 24-bit S2, 32-bit S3, an Intel extended linear base of 0 plus offset 0x0110, and an
			// Intel segment of 0x0010 (base 0x100) plus offset 0x0010. The S8, S7 and type 05 and
			// 03 start records must all be accepted as the end.
			Assert.Equal(new object[] { (byte)0xFF, (byte)1, (byte)2, (byte)3, (byte)4, (byte)0xFF }, B.GetRange(0x10F, 6).ToArray());
			// Only the four data bytes may change; the address and start records themselves write
			// nothing into the buffer.
			Assert.Equal(0x200 - 4, B.Cast<byte>().Count(b => b == 0xFF));
		}

		[Theory]
		[InlineData(FileHandling.SupportedFileFormats.IntelHex, ":0400000001020304F3\n:00000001FF", FileHandling.ErrorValues.BadHexFile_BadChecksumOnRecord)]
		[InlineData(FileHandling.SupportedFileFormats.IntelHex, ":0400000001020304F2\n:0400020001020304F0\n:00000001FF", FileHandling.ErrorValues.BadHexFile_OverlappingRecords)]
		[InlineData(FileHandling.SupportedFileFormats.IntelHex, ":04000E0001020304E4\n:00000001FF", FileHandling.ErrorValues.NotEnoughSpace)]
		[InlineData(FileHandling.SupportedFileFormats.IntelHex, ":0400000001020304F2", FileHandling.ErrorValues.BadHexFile_NoEndOfFileRecord)]
		[InlineData(FileHandling.SupportedFileFormats.IntelHex, ":0400000001020304F2XX\n:00000001FF", FileHandling.ErrorValues.BadHexFile_InvalidRecord)]
		[InlineData(FileHandling.SupportedFileFormats.MotorolaS19, "S107000001020304ED\nS9030000FC", FileHandling.ErrorValues.BadS19File_BadChecksumOnRecord)]
		[InlineData(FileHandling.SupportedFileFormats.MotorolaS19, "S107000001020304EE\nS107000201020304EC\nS9030000FC", FileHandling.ErrorValues.BadS19File_OverlappingRecords)]
		[InlineData(FileHandling.SupportedFileFormats.MotorolaS19, "S107000001020304EE", FileHandling.ErrorValues.BadS19File_NoEndOfFileRecord)]
		[InlineData(FileHandling.SupportedFileFormats.MotorolaS19, "S1070000010203", FileHandling.ErrorValues.BadS19File_InvalidRecord)]
		[InlineData(FileHandling.SupportedFileFormats.Binary, "0123456789ABCDEFG", FileHandling.ErrorValues.NotEnoughSpace)]
		public void BadImageLeavesTheBufferAndReportsWhy(FileHandling.SupportedFileFormats format, string content, FileHandling.ErrorValues error)
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, content);
			ArrayList B = Buffer(16, 0xFF);
			Assert.False(FileHandling.LoadFile(B, file, format, 0));
			Assert.Equal(error, FileHandling.LastError);
			// Every failure must leave the buffer as it was, so a load has to reject the whole
			// file before writing any byte of it.
			Assert.All(B.Cast<object>(), b => Assert.Equal((byte)0xFF, b));
		}

		[Fact]
		public void SaveRefusesAnExistingFileAndAnUnloadedCell()
		{
			string file = Path.GetTempFileName();
			ArrayList B = Buffer(4, 0);
			// GetTempFileName has already created the file, so saving without overwrite fails.
			Assert.False(FileHandling.SaveFile(B, file, FileHandling.SupportedFileFormats.Binary, 0, 3, false));
			Assert.Equal(FileHandling.ErrorValues.FileAlreadyExists, FileHandling.LastError);
			B[2] = null;
			Assert.False(FileHandling.SaveFile(B, file, FileHandling.SupportedFileFormats.IntelHex, 0, 3, true));
			Assert.Equal(FileHandling.ErrorValues.ErrorSavingFile, FileHandling.LastError);
			// A failed save must not leave a partial file behind.
			Assert.False(File.Exists(file));
			Assert.False(FileHandling.LoadFile(B, file, FileHandling.SupportedFileFormats.Binary, 0));
			Assert.Equal(FileHandling.ErrorValues.FileNotFound, FileHandling.LastError);
		}
	}

	public class BufferActionsTests
	{
		static ArrayList Bytes(params int[] values)
		{
			return new ArrayList(values.Select(v => (object)(byte)v).ToArray());
		}

		[Fact]
		public void FillAndCopyWithinTheBuffer()
		{
			ArrayList B = Bytes(0, 0, 0, 0, 0, 0, 0, 0);
			// Fill ranges are inclusive and the pattern repeats across them, so 0..4 takes five
			// bytes ending in 0xA.
			Assert.True(BufferActions.Fill(B, 0, 4, new byte[] { 0xA, 0xB }));
			Assert.True(BufferActions.Fill(B, 5, "Hi"));
			Assert.True(BufferActions.Fill(B, 7, 7, (byte)9));
			Assert.Equal(Bytes(0xA, 0xB, 0xA, 0xB, 0xA, 'H', 'i', 9).ToArray(), B.ToArray());
			// Copies the inclusive source range 0..3 to start at 2, so index 5 changes from 'H' to
			// 0xB.
			Assert.True(BufferActions.Copy(B, 0, 3, 2));
			Assert.Equal(Bytes(0xA, 0xB, 0xA, 0xB, 0xA, 0xB, 'i', 9).ToArray(), B.ToArray());
			Assert.Equal(BufferActions.ErrorValues.None, BufferActions.LastError);
		}

		[Fact]
		public void RangesOutsideTheBufferAreRefused()
		{
			ArrayList B = Bytes(1, 2, 3, 4);
			// Destination 3..4 runs past the end of a 4-byte buffer.
			Assert.False(BufferActions.Copy(B, 0, 1, 3));
			Assert.Equal(BufferActions.ErrorValues.OperationExceedsBufferRange, BufferActions.LastError);
			// A start after the end is an invalid address rather than a range overflow.
			Assert.False(BufferActions.Copy(B, 2, 1, 0));
			Assert.Equal(BufferActions.ErrorValues.InvalidAddress, BufferActions.LastError);
			// Fill reports an overrun as InvalidAddress, unlike Copy.
			Assert.False(BufferActions.Fill(B, 2, "abc"));
			Assert.Equal(BufferActions.ErrorValues.InvalidAddress, BufferActions.LastError);
			Assert.Equal(Bytes(1, 2, 3, 4).ToArray(), B.ToArray());
		}

		[Fact]
		public void ChecksumsOfAKnownInput()
		{
			ArrayList B = new ArrayList("123456789".Select(c => (object)(byte)c).ToArray());
			Assert.Equal(0xBB3D, BufferActions.ComputeChecksumCRC16(B));
			// The old checksum is a plain byte sum: '1'..'9' is 49..57, totalling 477.
			Assert.Equal(477u, BufferActions.ComputeChecksumOld(B));
			// The sum is not reduced to a byte: 0xFF + 0xFF stays 0x1FE.
			Assert.Equal(0x1FEu, BufferActions.ComputeChecksumOld(Bytes(0xFF, 0xFF)));
		}
	}

	public class EEPROMProgrammerTests
	{
		static NumericalDeviceDescription Chip24C02()
		{
			DeviceLibrary D = new DeviceLibrary();
			D.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceLibrary.xml"));
			return D.GetChip_Numerical("Atmel", "24C02");
		}

		static EEPROMProgrammer Run(string chip, EEPROMProgrammer.EEPROMOperation op, ArrayList buffer, Action<EEPROMProgrammer, string> interrupted = null, int start = 0, System.Collections.Generic.List<string> log = null)
		{
			ManualResetEvent done = new ManualResetEvent(false);
			EEPROMProgrammer P = new EEPROMProgrammer("test", 1, "7E", chip, Chip24C02(), iPortAFM.BaudRateValue.BAUD_115200, start, 0x1F, op, 2, buffer);
			P.OperationComplete += delegate { done.Set(); };
			P.OperationDidNotComplete += delegate { done.Set(); };
			P.OperationInterrupted += (sender, text) => interrupted(sender, text);
			P.Log += (sender, text) => { if (log != null) log.Add(text); };
			P.Main();
			// Either completion event releases the wait, so a failing run still returns its
			// Result.
			Assert.True(done.WaitOne(10000));
			P.EndOperation();
			return P;
		}

		[Fact]
		public void ReadBringsProgrammedBytesIntoABuffer()
		{
			ArrayList image = new ArrayList(Enumerable.Range(0, 256).Select(i => (object)(byte)(255 - i)).ToArray());
			Assert.Equal(EEPROMProgrammer.OperationResult.Succeeded, Run("A8", EEPROMProgrammer.EEPROMOperation.Program, image).Result);
			ArrayList read = new ArrayList(new object[256]);
			Assert.Equal(EEPROMProgrammer.OperationResult.Succeeded, Run("A8", EEPROMProgrammer.EEPROMOperation.Read, read).Result);
			Assert.Equal(image.GetRange(0, 32).ToArray(), read.GetRange(0, 32).ToArray());
			// The operation covers only 0..0x1F, so cells from 32 on are never read.
			Assert.Null(read[32]);
		}

		[Theory]
		[InlineData(EEPROMProgrammer.EEPROMOperation.Program, "Writing 5 bytes to 0x13", "Writing 8 bytes to 0x18")]
		[InlineData(EEPROMProgrammer.EEPROMOperation.Erase, "Erasing 5 bytes at 0x13", "Erasing 8 bytes at 0x18")]
		public void WritesFromMidPageEndAtThePageEnd(EEPROMProgrammer.EEPROMOperation op, string first, string second)
		{
			var lines = new System.Collections.Generic.List<string>();
			ArrayList image = new ArrayList(Enumerable.Range(0, 256).Select(i => (object)(byte)i).ToArray());
			Assert.Equal(EEPROMProgrammer.OperationResult.Succeeded, Run("A6", op, image, null, 0x13, lines).Result);
			// With start 0x13 and end 0x1F the first write stops at 0x17 and the second starts at
			// 0x18, so no single write crosses the 8-byte page boundary.
			Assert.Equal(new[] { first + " (in bank at A6)", second + " (in bank at A6)" }, lines.Where(l => l.Contains(" bytes ")).ToArray());
		}

		[Fact]
		public void CompareContinuesPastEachMismatchAndFails()
		{
			ArrayList image = new ArrayList(Enumerable.Range(0, 256).Select(i => (object)(byte)i).ToArray());
			Run("AC", EEPROMProgrammer.EEPROMOperation.Program, image);
			image[5] = (byte)0xAA;
			image[6] = (byte)0xBB;
			image[0x1F] = (byte)0xCC;
			var mismatches = new System.Collections.Generic.List<string>();
			// Each mismatch interrupts the operation until ContinueOperation is called; continuing
			// does not turn the result into a success.
			EEPROMProgrammer P = Run("AC", EEPROMProgrammer.EEPROMOperation.Compare, image, (sender, text) => { mismatches.Add(text); sender.ContinueOperation(); });
			Assert.Equal(new[] { "EEPROM[05]: 0x05, Buffer[05]: 0xAA.  Continue?", "EEPROM[06]: 0x06, Buffer[06]: 0xBB.  Continue?",
				"EEPROM[1F]: 0x1F, Buffer[1F]: 0xCC.  Continue?" }, mismatches);
			Assert.Equal(EEPROMProgrammer.OperationResult.Failed, P.Result);
		}
	}

	public class LogManagerTests
	{
		[Fact]
		public void ListenersGetEachLineWithItsIdPadded()
		{
			var lines = new System.Collections.Generic.List<string>();
			LogManager.LogManager.LogHandler listener = lines.Add;
			LogManager.LogManager.MessageLogged += listener;
			LogManager.LogManager.Log("LOG", "one");
			LogManager.LogManager.Log("SCRIPT.1234", "two");
			LogManager.LogManager.Log("SCRIPT.12345", "three");
			LogManager.LogManager.MessageLogged -= listener;
			LogManager.LogManager.Log("LOG", "unheard");
			// Ids are padded to 11 characters; a longer id is kept whole, and a removed listener
			// gets nothing.
			Assert.Equal(new[] { "LOG        : one", "SCRIPT.1234: two", "SCRIPT.12345: three" }, lines);
		}
	}
}
