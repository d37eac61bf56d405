// STAND-IN: plays the iPort adapter maker's .NET library (namespace MCC.iPort), which is not
// available here, and the adapter it drives: an iPort I2C host adapter on a serial port with serial
// EEPROMs on its bus at the chip addresses 0xA0 to 0xAE. No adapter or serial port is used; the
// EEPROM memory lives in this process. Only the members that EEPROMProgrammer.cs, CLI.cs and
// ScriptAuthoring.cs use are here.
using System;
using System.Collections.Generic;
using System.Threading;

namespace MCC.iPort
{
    public class iPortAI
    {
        public enum AdapterEventCodes {
            Ready, InvalidOperation_INACTIVE, Closed, InvalidOperation_BUSY, InvalidOperation_SLAVE_DID_NOT_RESPOND,
            InvalidOperation_AL, Slave_Tx_Pending, Slave_Tx, Slave_Rx, Master_Tx, Master_Rx, Master_TxRx,
            InvalidOperation_BUS_ERROR, InvalidOperation_BUS_TIMEOUT, FailedCommand_INVALID_OPERATION,
            FailedCommand_INVALID_COMMAND_ARGUMENT, FailedCommand_BUFFER_OVERRUN, FailedCommand_ILLEGAL_SLAVE_TRANSFER_REQUEST,
            FailedCommand_RXD_NOT_REQUESTED, FailedCommand_TXD_NOT_REQUESTED
        }

        public enum DeviceTypeValue { iPort2_AFM, iPort_AFM }

        public delegate void AdapterEventEventHandler(object sender, object CmdID, object EventCode);
        public delegate void TimedOutEventHandler(object sender, object CmdID, object EventCode);
    }

    public class iPortAFM
    {
        public enum BaudRateValue { BAUD_19200 = 19200, BAUD_57600 = 57600, BAUD_115200 = 115200 }
        public enum ClockRateValue { Preset400, Preset800 }
    }

    public class ASCII
    {
        // One EEPROM on the bus. Its width of word address is learnt from the first read; writes
        // are kept as sent until then and laid into its cells (absent cells are blank, 0xFF) at
        // each read.
        private class Eeprom
        {
            public Dictionary<int, byte> cells = new Dictionary<int, byte>();
            public List<byte[]> writes = new List<byte[]>();
        }

        // Shared by every instance for the life of the process.
        private static readonly Dictionary<short, Eeprom> bus = new Dictionary<short, Eeprom>();

        public event iPortAI.AdapterEventEventHandler AdapterEvent;
        public event iPortAI.TimedOutEventHandler TimedOut;

        public int DebugMode;
        public iPortAI.DeviceTypeValue DeviceType = iPortAI.DeviceTypeValue.iPort_AFM;
        public iPortAFM.ClockRateValue ClockRate;
        private volatile bool busy;
        public bool IsBusy { get { return busy; } }
        public bool IsOpen;

        private long cmd_id;
        private int baud = 19200;
        private byte[] rx = new byte[0];

        public void Open(int id, string port, iPortAFM.BaudRateValue baud_rate, int timeout)
        {
            baud = (int)baud_rate;
            IsOpen = true;
            Answer(iPortAI.AdapterEventCodes.Ready, 0);
        }

        public void Close(int id, int timeout)
        {
            IsOpen = false;
            Answer(iPortAI.AdapterEventCodes.Closed, 0);
        }

        public void MasterTx(short host, short chip, ref byte[] buffer, long count, bool stop, int timeout)
        {
            Eeprom e = Find(chip);
            if (e != null)
            {
                byte[] sent = new byte[count];
                Array.Copy(buffer, sent, count);
                lock (bus)
                    e.writes.Add(sent);
            }
            Answer(e == null ? iPortAI.AdapterEventCodes.InvalidOperation_SLAVE_DID_NOT_RESPOND : iPortAI.AdapterEventCodes.Master_Tx, count);
        }

        public void MasterTxRx(short host, short chip, ref byte[] wordAddress, long txCount, long rxCount, bool stop, int timeout)
        {
            Eeprom e = Find(chip);
            if (e != null)
            {
                int width = (int)txCount;
                lock (bus)
                {
                    foreach (byte[] w in e.writes)
                    {
                        int start = WordAddress(w, width) - width;
                        for (int i = width; i < w.Length; i++)
                            e.cells[start + i] = w[i];
                    }
                    e.writes.Clear();
                    int from = WordAddress(wordAddress, width);
                    rx = new byte[rxCount];
                    for (int i = 0; i < rxCount; i++)
                        if (!e.cells.TryGetValue(from + i, out rx[i]))
                            rx[i] = 0xFF;
                }
            }
            Answer(e == null ? iPortAI.AdapterEventCodes.InvalidOperation_SLAVE_DID_NOT_RESPOND : iPortAI.AdapterEventCodes.Master_TxRx, txCount + rxCount);
        }

        public void GetMasterRxData(ref byte[] buffer, long count)
        {
            Array.Copy(rx, buffer, count);
        }

        private static Eeprom Find(short chip)
        {
            if (chip < 0xA0 || chip > 0xAE || (chip & 1) != 0)
                return null;
            lock (bus)
            {
                if (!bus.ContainsKey(chip))
                    bus[chip] = new Eeprom();
                return bus[chip];
            }
        }

        // The word address as an EEPROM takes it, most significant byte first.
        private static int WordAddress(byte[] b, int width)
        {
            int a = 0;
            for (int i = 0; i < width; i++)
                a = (a << 8) | b[i];
            return a;
        }

        // The adapter answers over the serial line: the event comes from another thread after the
        // call has returned, once the bytes have crossed the line at the open baud rate.
        private void Answer(iPortAI.AdapterEventCodes code, long bytes)
        {
            busy = true;
            object id = ++cmd_id;
            ThreadPool.QueueUserWorkItem(delegate
            {
                Thread.Sleep((int)(bytes * 10000 / baud));
                busy = false;
                if (AdapterEvent != null)
                    AdapterEvent(this, id, code);
            });
        }
    }
}
