using System;
using System.Collections;
using System.Globalization;
using System.Threading;

namespace I2C_Programmer
{
    /// <summary>
    /// Summary description for EEPROMProgrammer.
    /// </summary>
    public class EEPROMProgrammer
    {

        // Constants
        private const int timeout = 5000;   // milliseconds

        // Results of operation
        public enum OperationResult {
            Succeeded		= 0,
            Failed			= 1,
            DidNotComplete	= 2
        }

        // Enumerated operations
        public enum EEPROMOperation {
            Program			= 0,
            Erase			= 1,
            Read			= 2,
            Compare			= 3,
            BlankCheck		= 4,
            Halt			= 5
        }

        // Private Data Members
        private string									op_name;			// Name of Operation (for logs)
        private EEPROMLibrary.NumericalDeviceDescription	device;				// Device description
        private EEPROMProgrammer.OperationResult
                                                        R;					// Result of this operation
        private EEPROMProgrammer.EEPROMOperation		operation;			// Operation
        private int										max_fail_count;		// Maximum retries on failure
        private ArrayList 								buffer;				// Data buffer
        private MCC.iPort.ASCII							P;					// Serial object
        private int										last_offending_byte;// Last offending buffer address indexed from start
        // compare() or blankCheck() to ContinueOperation()

        private short									base_addr;			// primary base chip address from command line

        // we may start our operation at an address other than 0.  To facilitate this, we keep two addresses, one being an
        // "linear" EEPROM address, simply counting from 0 to the size of the EEPROM, and another being an
        // "internal" EEPROM address, consisting of the address pointer (passed to the adapter) and the page select byte, which
        // are not related to the start address until they are resolved by resolveAddress(), which relies on the size of the device
        // (that is, how many banks, pages, etc. there are) to calculate the internal byte and word addresses given an
        // linear address and a starting internal page address.  The linear address is incremented after each block of data
        // is read or written to the EEPROM, and is used to determine the next "internal address" to be written to.
        // In this way we can write to any kind of I2C EEPROM, because it does not depend on the low-level communication to
        // perform the work.  Instead the model of an linear address space consisting of a consecutive address space starting
        // at 0.
        private int										linear_start_addr;	// EEPROM internal start address
        private int										linear_stop_addr;	// EEPROM area end address
        private int										linear_current_addr;// current "linear" EEPROM address (mapped internally to banks/pages)

        // operational data
        private MCC.iPort.iPortAFM.BaudRateValue		BaudRate;			// baud rate to open
        private int										last_byte_count;	// counter used to keep track of byte count when reading/writing.
        private int										current_fail_count;	// operation retry count

        // connection info required to open the port
        private string									Port;				// port to open
        private short									Address;			// host address
        private short									Target;				// slave address

        // Event handlers
        public delegate void LogHandler(
            EEPROMProgrammer sender,
            string text
            );
        public event LogHandler Log;

        public delegate void OperationCompleteHandler(EEPROMProgrammer sender);
        public event OperationCompleteHandler OperationComplete;

        public delegate void OperationDidNotCompleteHandler(EEPROMProgrammer sender);
        public event OperationDidNotCompleteHandler OperationDidNotComplete;

        public delegate void OperationInterruptedHandler(
            EEPROMProgrammer sender,
            string text
            );
        public event OperationInterruptedHandler OperationInterrupted;

        public delegate void ConfigureProgressMonitorHandler(
            EEPROMProgrammer sender,
            int max
            );
        public event ConfigureProgressMonitorHandler ConfigureProgressMonitor;

        public delegate void UpdateProgressMonitorHandler(
            EEPROMProgrammer sender,
            int value
            );
        public event UpdateProgressMonitorHandler UpdateProgressMonitor;

        /*
                 * EEPROMProgrammer Constructor
                 * 
                 * 1) Initialize Private Data Members (assign from args)
                 *   a) Set baud rate according to adapter 14 or 24, and device maximum clock rate
                 *	 b) By default we are not connected
                 * 2) Create serial & adapter instance, register desired event handlers
                 * 
                 */
        public EEPROMProgrammer(string op_name,
            int com_port,
            string host_addr,
            string chip_addr,
            EEPROMLibrary.NumericalDeviceDescription device,
            MCC.iPort.iPortAFM.BaudRateValue baud_rate,
            int start_addr,
            int stop_addr,
            EEPROMProgrammer.EEPROMOperation operation,
            int max_fail_count,
            ArrayList buffer
            )
        {
            // Initialize private members
            this.op_name			=  op_name;								// Operation name
            // base_addr and Target are parsed from the same chip_addr string. A non-hex string
            // throws here, in the constructor.
            this.base_addr			=  (short) HexToInt(chip_addr);			// base chip address (in case of multiple block devices)
            this.device				=  device;								// device descriptor
            this.linear_start_addr	=  start_addr;							// EEPROM internal start address
            this.linear_stop_addr	=  stop_addr;							// EEPROM internal end address
            this.operation			=  operation;							// operation
            this.max_fail_count		=  max_fail_count;						// maximum re-tries on failure
            this.buffer				=  buffer;								// external read/write buffer
            // DidNotComplete is the starting state. StartOperation turns it into Succeeded only if
            // nothing marked the run Failed.
            this.R					=  EEPROMProgrammer.OperationResult.DidNotComplete; // assume we are trying until we get a good result.

            // Create serial port object; register adapter event handlers
            this.P = new MCC.iPort.ASCII();
            P.AdapterEvent += new MCC.iPort.iPortAI.AdapterEventEventHandler(this.HandleAdapterEvent);
            P.TimedOut += new MCC.iPort.iPortAI.TimedOutEventHandler(this.HandleTimedOut);

            // make things easy to use
            this.Address  =  (short)(HexToInt(host_addr));
            // This builds the port name from the number, so 3 gives "com3".
            this.Port     =  "com" + com_port;
            this.Target   =  (short)(HexToInt(chip_addr));
            this.BaudRate =  baud_rate;

            P.DebugMode = 0;
        }

        /*
                * writeLog()
                * 
                * If there is a log event handler, send event with given text.
                * 
                */
        private void writeLog(
            string text
            )
        {
            if (Log != null)
                Log(this, text);
        }

        /*
                * StartOperation()
                * 
                * Starting or Continuing an operation, do this:
                * 
                * 1) determine maximum bytes to transfer, if we are greater than the maximum, exit.
                * 
                * 3) Determine operation primitive from operation enumerator and begin transfer:
                * 
                *		Write:		- determine maximum page size (attempting to align with device page size), allocate buffer.
                *					- configure buffer: 0th bytes are word address, the rest are 'size_page' data bytes.
                *					- resolve linear address to internal address and setup buffer and chip address accordingly.
                * 					- write page(s) to EEPROM, starting at current position.
                * 		Erase:		- determine maximum page size (attempting to align with EEPROM page size), allocate buffer.
                *					- configure buffer: 0th byte is address, the rest are 'size_page' fill data bytes.
                *					- resolve linear address to internal address and setup buffer and chip address accordingly.
                *					- write fixed erase byte to page(s) in EEPROM, starting at current position.
                *		Read,		- determine maximum page size (attempting to align with EEPROM page size)
                *		Compare,	- resolve linear address to internal address and setup buffer and chip address accordingly.
                *		BlankCheck	- read configured block from EEPROM, starting at current position.
                *		Halt:		- set R to DidNotComplete and return.
                * 
                */
        private void StartOperation()
        {
            // Signal to monitor
            if (this.UpdateProgressMonitor != null)
                this.UpdateProgressMonitor(this, this.last_byte_count);

            // If we are done, signal completion and return
            if (this.linear_current_addr > this.linear_stop_addr)
            {
                // Failed is kept if a compare or blank-check mismatch was continued. Only an
                // untouched DidNotComplete becomes Succeeded.
                if (this.R == OperationResult.DidNotComplete)
                    this.R = OperationResult.Succeeded;

                if (this.OperationComplete != null)
                    this.OperationComplete(this);
                return;
            }

            // Each branch only starts one transfer and returns. The next chunk is driven by the
            // adapter's completion event, not by a loop here.
            if (this.operation == EEPROMOperation.Program)
            {
                byte[] buf = new byte[device.size_address + device.size_page];
                short chip_addr = 0x0;
                ResolveAddress(linear_current_addr, ref buf, ref chip_addr);

                int i = linear_current_addr;
                // Copies up to the end of the current device page, stopping early at
                // linear_stop_addr, so the first and final chunks may be short. For example, with
                // size_page 16, current 0x30 and stop 0x35, this copies 6 bytes; with current 0x13
                // it copies 13 bytes, up to 0x1F.
                while (i < (linear_current_addr + device.size_page - linear_current_addr % device.size_page) && i <= linear_stop_addr)
                {
                    // Data bytes follow the word-address bytes that ResolveAddress put at the
                    // front of buf. The buffer element at index i must be a boxed byte, because
                    // the unboxing cast fails for any other boxed type.
                    buf[(i - linear_current_addr) + device.size_address] = (byte)buffer[i];
                    i++;
                }
                last_byte_count	= (i - linear_current_addr);

                this.writeLog("Writing " + last_byte_count + " bytes to 0x" + IntToHex(linear_current_addr) + " (in bank at " + IntToHex(chip_addr) + ")");
                // The length sent is the data count plus the address bytes, not buf.Length. The
                // tail of buf past a short final chunk is left out.
                this.P.MasterTx(Address, chip_addr, ref buf, last_byte_count + device.size_address, true, timeout);
            }
            else if (this.operation == EEPROMProgrammer.EEPROMOperation.Erase)
            {
                // write 0xFF to the rest of the page
                last_byte_count = device.size_page - linear_current_addr % device.size_page;
                // This clamps the last chunk to end exactly at linear_stop_addr, which is
                // inclusive. For example, with size_page 64, current 0x1F0 and stop 0x1FF, it
                // erases 16 bytes.
                if (last_byte_count + linear_current_addr > linear_stop_addr + 1)
                    last_byte_count = linear_stop_addr - linear_current_addr + 1;

                // The buffer is sized to the clamped count, so a short final erase allocates only
                // what it sends.
                byte[] buf = new byte[last_byte_count + device.size_address];
                short chip_addr = 0x0;
                ResolveAddress(linear_current_addr, ref buf, ref chip_addr);

                for (int i = 0; i < last_byte_count; i++)
                    buf[i + device.size_address] = 0xFF;

                this.writeLog("Erasing " + last_byte_count + " bytes at 0x" + IntToHex(linear_current_addr) + " (in bank at " + IntToHex(chip_addr) + ")");
                this.P.MasterTx(Address, chip_addr, ref buf, last_byte_count + device.size_address, true, timeout);
            }
            else if ((this.operation == EEPROMOperation.Read) ||
                (this.operation == EEPROMOperation.Compare) ||
                (this.operation == EEPROMOperation.BlankCheck))
            {
                last_byte_count = device.size_page;
                if (linear_current_addr + last_byte_count > linear_stop_addr + 1)
                    last_byte_count = linear_stop_addr - linear_current_addr + 1;

                // This holds only the word address. The bytes read are fetched later with
                // GetMasterRxData, once the adapter reports completion.
                byte[] in_buf = new byte[device.size_address];    // out 'buffer' will actually contain the word address first.
                short chip_addr = 0x0;
                ResolveAddress(linear_current_addr, ref in_buf, ref chip_addr);

                this.writeLog("Reading " + last_byte_count + " bytes from 0x" + IntToHex(linear_current_addr) + " (in bank at " + IntToHex(chip_addr) + ")");
                // A combined write-then-read sends the word address first, then reads
                // last_byte_count bytes. The result arrives through HandleAdapterEvent, not as a
                // return value.
                this.P.MasterTxRx(Address, chip_addr, ref in_buf, device.size_address, last_byte_count, true, timeout);
            }
        }

        // Public Accessors

        public OperationResult Result
        {
            get
            {
                return this.R;
            }
        }

        /*
                * Main()
                * 
                * Generate a progress bar maximum value then enter event-driven process: 
                * 
                * 1) Execute open port command.
                * 2) Wait for events
                * 
                * If the port should fail to open we exit with an error.
                * 
                */
        public void Main()
        {
            if (this.ConfigureProgressMonitor != null)
                this.ConfigureProgressMonitor(this, this.linear_stop_addr - this.linear_start_addr);

            // Open port
            this.writeLog("Connecting...");
            try {
                // Success here only means the port opened. The operation itself begins when the
                // adapter raises Ready.
                P.Open(0, this.Port, this.BaudRate, timeout);
            } catch {
                // Any exception from Open is reported as a failed open and ends the run as
                // DidNotComplete.
                this.writeLog("Cannot Open " + Port + ".");

                //exit due to error opening port
                R = EEPROMProgrammer.OperationResult.DidNotComplete;   
                if (this.OperationDidNotComplete != null)
                    this.OperationDidNotComplete(this);
            }
        }

        /*
                * ContinueOperation()
                * 
                * Continue doing what we were doing.
                * 
                * 1) If we are in either blank mode, back up the last_byte_count - offending byte index so that StartOperation() starts
                *    in the right place after the user has been notified.
                * 2) Call StartOperation().
                * 
                */
        public void ContinueOperation()
        {
            // This rewinds to the byte just after the mismatch, so the rest of the chunk is
            // checked again. For example, with a 16-byte chunk and the mismatch at index 4,
            // current moves back by 11.
            if ((operation == EEPROMOperation.BlankCheck) || (operation == EEPROMOperation.Compare))
                linear_current_addr -= (last_byte_count - last_offending_byte - 1);

            StartOperation();
        }

        /*
                * EndOperation()
                * 
                * Stop communication and close serial port.
                * 
                */
        public void EndOperation()
        {

            // set ourselves to halt
            this.operation = EEPROMOperation.Halt;

            // wait for device to finish
            while (this.P.IsBusy)
                continue;

            // close serial
            if (this.P.IsOpen)
                P.Close(0, timeout);
        }

        // Helper Functions
        private string IntToHex(int d)
        {
            string s = d.ToString("X");
            // This pads to at least two hex digits. Longer values keep their full width, so 0x1A3
            // prints as "1A3".
            while (s.Length < 2)
                s = "0" + s;

            return s;
        }

        private int HexToInt(string s)
        {
            // This accepts bare hex digits only, so input like "A0" works.
            return int.Parse(s, NumberStyles.HexNumber);
        }

        /*
                * ResolveAddress()
                * 
                * This is a very primordial way to resolve EEPROM addresses.
                * 
                * It makes use of the following device properties (these must be set correctly):
                *	- size_total, size_address, little_endian, size_bank_addr; 
                *
                * The caller must read these properties and determine how many banks there are
                * 
                * 1) Take in linear_address and divide by the size of a bank, yielding the bank address byte
                * 2) Multiply by 2 to get word address, add to base address.  This is the chip address.
                * 3) Take mod of linear address / size of a bank, after 1) is done.  This is the word address.
                * 4) Write data of key_size `size_address' which was passed in to word address buffer.
                * 
                */
        private void ResolveAddress(int	linear_address,
            ref byte[] word_address,
            ref short chip_address)
        {
            // The bank size is size_total divided by banks, and banks must be nonzero. For
            // example, with 2048 bytes in 8 banks, linear 0x345 gives bank 3 and word 0x45.
            int bank = linear_address / (device.size_total / device.banks);

            // Adding bank*2 moves the bank number above the read/write bit of the 8-bit chip
            // address. With base 0xA0 and bank 3, the chip address is 0xA6.
            chip_address = (short)(base_addr + (bank * 2));

            int w = linear_address % (device.size_total / device.banks);

            // Only the low size_address bytes of w are written. Higher bits, which select the
            // bank, are dropped.
            if (device.littleendian)	// for now, don't worry about an odd number of bytes in device-specific address -- treat all devices as if they have known byte sizes
            {
                for (int i = 0; i < device.size_address; i++)
                {
                    word_address[i] = (byte)((w >> (8 * i)) & 0xFF);
                }
            }
            else
            {
                // Big-endian puts the most significant byte first. For example, w 0x0145 with two
                // address bytes yields 01 45.
                for (int i = device.size_address - 1; i >= 0; i--)
                {
                    word_address[(device.size_address - 1) - i] = (byte)((w >> (8 * i)) & 0xFF);
                }
            }

            return;
        }

        /*
                * HandleTimedOut
                * 
                * Hmm.  This is tricky.  The adapter is unplugged, or not with us.  First we log that the
                * adapter has failed to repond.  Then we notify programming process to stop by flagging that we did not
                * complete and sending the appropriate event.  The interface should write a final message that communication
                * was lost and the operation was aborted.
                */
        private void HandleTimedOut(
            object sender,
            object CmdID,
            object EventCode
            )
        {
            // A timeout ends the run without any retry, unlike the adapter failure events.
            writeLog("Adapter is no longer responding.");
            // flag completion
            this.R = OperationResult.DidNotComplete;

            // Notify handlers
            if (this.OperationDidNotComplete != null)
                this.OperationDidNotComplete(this);
        }

        /*
                * HandleAdapterEvents
                * 
                * 0x01:			Adapter is configured and ready.
                * 0x02:			Adapter is not responding.
                * 0x03:			Serial port is closed.
                * 0x04:			Operation failed due to busy slave.
                * 0x05:			Operation failed due to lack of response from slave.
                * 0x06:			Operation failed due to arbitration loss.
                * 0x07:			This slave transfer was requested.
                * 0x08:			A slave transmission was executed.
                * 0x09:			A slave reception was executed.
                * 0x0A:			A master transmission was executed.
                * 0x0B:			A master reception was executed.
                * 0x0C:			A master reception was executed.
                * 0x10:			Operation failed due to bus errors.
                * 0x11:			Operation failed due to bus timeout.
                * 0x12:			An adapter configuration operation failed due to an operational error.
                * 0x13:			An adapter command failed due to an invalid command argument error.
                * 0x14:			An adapter command failed due to a buffer overrun error.
                * 0x15:			An adapter command failed due to an invalid command error. 
                * 
                */
        private void HandleAdapterEvent(
            object sender,
            object CmdID,
            object EventCode
            )
        {
            // This local P shadows the field of the same name. It is the sender, cast to the
            // adapter type.
            MCC.iPort.ASCII P = (MCC.iPort.ASCII)sender;
            long ID = (long)CmdID;
            MCC.iPort.iPortAI.AdapterEventCodes Code = (MCC.iPort.iPortAI.AdapterEventCodes)EventCode;

            switch (Code)
            {
                case MCC.iPort.iPortAI.AdapterEventCodes.Ready:
                    // This adapter type always gets the 400 preset, whatever the device's
                    // maxspeed.
                    if(P.DeviceType == MCC.iPort.iPortAI.DeviceTypeValue.iPort2_AFM)
                        P.ClockRate = MCC.iPort.iPortAFM.ClockRateValue.Preset400;
                    else
                    {
                        // Set clock rate according to device properties (may exceed limit so it must be set AFTER adapter is detected)
                        if (device.maxspeed < 400)
                            P.ClockRate = MCC.iPort.iPortAFM.ClockRateValue.Preset400;
                        else
                            P.ClockRate = MCC.iPort.iPortAFM.ClockRateValue.Preset800;
                    }
                    // Start operation
                    writeLog("Connected!");
                    // The adapter's Ready event, not Main, resets the position and starts the
                    // first transfer. Opening the port only requests the connection.
                    this.linear_current_addr = this.linear_start_addr;
                    this.current_fail_count = 0;

                    StartOperation();
                    break;
                case MCC.iPort.iPortAI.AdapterEventCodes.Closed:
                    writeLog("Disconnected.");
                    break;
                case MCC.iPort.iPortAI.AdapterEventCodes.InvalidOperation_BUSY:
                    writeLog("Adapter reports busy.");
                    HandleFailedOperation();
                    break;
                case MCC.iPort.iPortAI.AdapterEventCodes.InvalidOperation_AL:
                    writeLog("Adapter reports arbitration loss.");
                    HandleFailedOperation();
                    break;
                case MCC.iPort.iPortAI.AdapterEventCodes.InvalidOperation_BUS_ERROR:
                    writeLog("Adapter reports bus error.");
                    HandleFailedOperation();
                    break;
                case MCC.iPort.iPortAI.AdapterEventCodes.InvalidOperation_BUS_TIMEOUT:
                    writeLog("Adapter reports bus timeout.");
                    HandleFailedOperation();
                    break;
                case MCC.iPort.iPortAI.AdapterEventCodes.FailedCommand_INVALID_OPERATION:
                    writeLog("Adapter reports invalid command.");
                    HandleFailedOperation();
                    break;
                case MCC.iPort.iPortAI.AdapterEventCodes.FailedCommand_INVALID_COMMAND_ARGUMENT:
                    writeLog("Adapter reports invalid command argument.");
                    HandleFailedOperation();
                    break;
                case MCC.iPort.iPortAI.AdapterEventCodes.InvalidOperation_SLAVE_DID_NOT_RESPOND:
                    writeLog("Slave is not responding.");
                    HandleFailedOperation();
                    break;
                case MCC.iPort.iPortAI.AdapterEventCodes.FailedCommand_ILLEGAL_SLAVE_TRANSFER_REQUEST:
                    writeLog("Adapter reports that a STx was not requested.");
                    HandleFailedOperation();
                    break;
                case MCC.iPort.iPortAI.AdapterEventCodes.FailedCommand_BUFFER_OVERRUN:
                    writeLog("Adapter reports a receive buffer overflow.");
                    HandleFailedOperation();
                    break;
                case MCC.iPort.iPortAI.AdapterEventCodes.FailedCommand_RXD_NOT_REQUESTED:
                case MCC.iPort.iPortAI.AdapterEventCodes.FailedCommand_TXD_NOT_REQUESTED:
                    writeLog("Adapter reports that a data transfer was not requested.");
                    HandleFailedOperation();
                    break;
                case MCC.iPort.iPortAI.AdapterEventCodes.InvalidOperation_INACTIVE:
                    writeLog("Adapter is not responding.");
                    break;
                case MCC.iPort.iPortAI.AdapterEventCodes.Slave_Tx_Pending:
                case MCC.iPort.iPortAI.AdapterEventCodes.Slave_Tx:
                case MCC.iPort.iPortAI.AdapterEventCodes.Slave_Rx:
                case MCC.iPort.iPortAI.AdapterEventCodes.Master_Tx:
                case MCC.iPort.iPortAI.AdapterEventCodes.Master_Rx:
                case MCC.iPort.iPortAI.AdapterEventCodes.Master_TxRx:
                    // A success clears the retry count, so max_fail_count limits consecutive
                    // failures per chunk, not the total for the run.
                    current_fail_count = 0;
                    // The address advances before the data is handled. The chunk just finished
                    // therefore starts at linear_current_addr minus last_byte_count, which the
                    // loops below rely on.
                    this.linear_current_addr += last_byte_count;
                    // Continue operation based on enumerated operation
                    if (this.operation == EEPROMProgrammer.EEPROMOperation.Program)
                        StartOperation();
                    else if (this.operation == EEPROMProgrammer.EEPROMOperation.Erase)
                        StartOperation();
                    else if (this.operation == EEPROMProgrammer.EEPROMOperation.Read)
                    {
                        // Transfer bytes to buffer
                        byte[]	inbuf	= new byte[this.last_byte_count];
                        P.GetMasterRxData(ref inbuf, this.last_byte_count);
                        for (int i = 0; i < this.last_byte_count; i++)
                            buffer[(linear_current_addr - last_byte_count) + i] = inbuf[i];

                        StartOperation();
                    }
                    else if (this.operation == EEPROMOperation.Compare)
                    {
                        // Read data again, compare with buffer
                        byte[] data_in  = new byte[last_byte_count];
                        P.GetMasterRxData(ref data_in, this.last_byte_count);

                        for (int i = linear_current_addr - last_byte_count;
                            i < linear_current_addr;
                            i++)
                        {
                            // Only the first mismatch in a chunk is reported. The user's answer
                            // decides whether ContinueOperation resumes after it.
                            if ((byte)buffer[i] != data_in[i - (linear_current_addr - last_byte_count)])
                            {
                                last_offending_byte = i - (linear_current_addr - last_byte_count);
                                this.R = EEPROMProgrammer.OperationResult.Failed;
                                if (OperationInterrupted != null)
                                    OperationInterrupted(this, "EEPROM[" + IntToHex(i) + "]: 0x" + IntToHex(data_in[i - (linear_current_addr - last_byte_count)]) + ", Buffer[" + IntToHex(i) + "]: 0x" + IntToHex((byte)buffer[i]) + ".  Continue?");
                                // Returning without StartOperation pauses the run. Nothing
                                // continues until ContinueOperation or EndOperation is called.
                                return;
                            }
                        }
                        // if we made it here, they are identical
                        StartOperation();
                    }
                                       
                else if (this.operation == EEPROMOperation.BlankCheck)
                    {
                        // Read data again, compare with 0xFF
                        byte[] data_in = new byte[last_byte_count];
                        P.GetMasterRxData(ref data_in, this.last_byte_count);

                        for (int i = linear_current_addr - last_byte_count; i < linear_current_addr; i++)
                        {
                            // Blank means 0xFF, the same value the Erase branch writes.
                            if (data_in[i - (linear_current_addr - last_byte_count)] != 0xFF)
                            {
                                last_offending_byte = i - (linear_current_addr - last_byte_count);
                                this.R = EEPROMProgrammer.OperationResult.Failed;
                                if (OperationInterrupted != null)
                                    OperationInterrupted(this, "EEPROM[" + IntToHex(i) + "]: 0x" + IntToHex(data_in[i - (linear_current_addr - last_byte_count)]) + ".  NOT BLANK [0xFF].  Continue?");
                                return;
                            }
                        }
                        // They are all blank!!
                        StartOperation();
                    }
                    

                    break;
                default:
                    break;
            } // switch
        }

        /*
                * HandleFailedOperation()
                * 
                * If the operation fails:
                * 
                * 1) increment our failure counter
                * 2) check if we're past our failure max
                * 3) sleep 1 second
                * 4) call StartOperation again.
                * 
                */
        private void HandleFailedOperation()
        {
            this.current_fail_count++;

            writeLog("This is failure #" + current_fail_count + ".");

            // The failure that reaches max_fail_count gives up without another try. A
            // max_fail_count of 0 or 1 therefore means no retries.
            if (this.current_fail_count < this.max_fail_count)
            {

                // Wait and try again
                this.writeLog("Waiting 1 second and retrying.");
                // The sleep blocks whatever thread raised the adapter event, for one second per
                // retry.
                System.Threading.Thread.Sleep(1000);
                // This retries the same chunk, because linear_current_addr only advances on
                // success.
                StartOperation();
                return;
            }

            // Too many failed attempts
            this.writeLog("Giving up.");
            this.R = EEPROMProgrammer.OperationResult.DidNotComplete;
            if (this.OperationDidNotComplete != null)
                this.OperationDidNotComplete(this);

            return;
        }
    } // class
}
