/*
 * Builds command frames for a device and sorts the bytes that arrive from it by transmitter. Each
 * command method returns a new byte array: the first byte is the device number (1 in the overloads
 * that omit it), the second is 0x02, and a command byte and any arguments follow. Incoming packets
 * go to CalviTroPacketReceived, which keeps per-transmitter state in arrays indexed by the 16-bit
 * transmitter ID. It hands each byte to DumpMemory or to BuildRecord, depending on that
 * transmitter's dump-mode flag. EnterDumpingMode sets every transmitter to dump mode, clears its
 * counters and gives it a StringBuilder; ExitDumpingMode only clears the flag.
 */
using System.Text;
using System.Windows.Forms;

namespace RalroVel
{
    /// <summary>
    /// Summary description for CCalviTroSupport.
    /// </summary>
    public sealed partial class CCalviTroSupport
    {
        /// <summary>
        /// The constructor attaches an empty handler, so the event always has at least one
        /// subscriber.
        /// </summary>
        public event DisplayResponseMessageDelegate DisplayResponseMessageEvent;
        /// <summary>
        /// Backs ShowExistDateOnDevice. It is separate from the date flag that the Dump overloads
        /// pass to DumpMemoryData, which neither reads nor sets this field.
        /// </summary>
        private bool bFromToDateUsed;
        /// <summary>
        /// Per-transmitter dump flag, indexed by transmitter ID like every array below.
        /// CalviTroPacketReceived clears it when 0xAA, 0xAB or 0xAC arrives while the detection
        /// flag is clear.
        /// </summary>
        private bool[] bDumpMemoryMode;

        private int[] nLocation;
        private int[] nDeep;
        private bool[] bAddDataToTable;
        private int[,] nCardNumber;
        private int[] nCardNumberLength;
        private int[] nCardNumberIndex;
        private string[] sCardNumber;

        private int[] nHour;
        private int[] nMinute;
        private string[] sTime;

        private int[] nYear;
        private int[] nMonth;
        private int[] nDay;
        private string[] sdate;

        private string[] sInOutTypeCode;
        private string[] sInOutType;

        private byte[] byE3Counter;
        private bool[] bPassingE3;
        /// <summary>
        /// Detection state for CalviTroPacketReceived. The flag toggles on each 0xE3 byte, and the
        /// counter counts the other bytes since the last 0xE3. EnterDumpingMode does not reset
        /// these two.
        /// </summary>
        private byte[] byE3CounterDetection;
        private bool[] bPassingE3Detection;
        private bool[] bFirstE3;

        private int[] nRecPointer;

        private bool[] bCardReadType;
        private byte[] byIdLen;
        private string[] sCardType;

        private bool[] bFlageE3Error;
        private bool[] bStartEndAddressError;
        private long[] lStartAddress;
        private long[] lEndAddress;
        private long[] lNumOfBytes;
        private long[] lNumOfCards;
        private byte[,] byRec;

        private int[] nDamagedRecs;
        private int[] nTotalCards;

        private string[] sCurrentDate;
        private string[] sCurrentTime;
        private string[] sCurrentCard;
        private string[] sCurrentRecord;

        /// <summary>
        /// Entries stay null until EnterDumpingMode creates them.
        /// </summary>
        private System.Text.StringBuilder[] sbStringBuilder;

        public bool ShowExistDateOnDevice
        {
            get
            {
                return this.bFromToDateUsed;
            }
            set
            {
                this.bFromToDateUsed = value;
            }
        }

        public CCalviTroSupport()
        {
            this.DisplayResponseMessageEvent += new DisplayResponseMessageDelegate(this.CCalviTroSupport_DisplayResponseMessageEvent);

            this.bFromToDateUsed = false;
            // Every per-transmitter array has ushort.MaxValue + 1 = 65536 slots, one per possible
            // ID, so indexing by usTransmitterID cannot go out of range.
            this.bDumpMemoryMode = new bool[ushort.MaxValue + 1];
            this.nDeep = new int[ushort.MaxValue + 1];
            this.nLocation = new int[ushort.MaxValue + 1];
            this.bAddDataToTable = new bool[ushort.MaxValue + 1];
            this.nCardNumber = new int[ushort.MaxValue + 1, 4];
            this.nCardNumberLength = new int[ushort.MaxValue + 1];
            this.nCardNumberIndex = new int[ushort.MaxValue + 1];
            this.sCardNumber = new string[ushort.MaxValue + 1];
            this.nHour = new int[ushort.MaxValue + 1];
            this.nMinute = new int[ushort.MaxValue + 1];
            this.sTime = new string[ushort.MaxValue + 1];
            this.nYear = new int[ushort.MaxValue + 1];
            this.nMonth = new int[ushort.MaxValue + 1];
            this.nDay = new int[ushort.MaxValue + 1];
            this.sdate = new string[ushort.MaxValue + 1];
            this.sInOutTypeCode = new string[ushort.MaxValue + 1];
            this.sInOutType = new string[ushort.MaxValue + 1];
            this.byE3Counter = new byte[ushort.MaxValue + 1];
            this.bPassingE3 = new bool[ushort.MaxValue + 1];
            this.byE3CounterDetection = new byte[ushort.MaxValue + 1];
            this.bPassingE3Detection = new bool[ushort.MaxValue + 1];
            this.bFirstE3 = new bool[ushort.MaxValue + 1];
            this.nRecPointer = new int[ushort.MaxValue + 1];
            this.bCardReadType = new bool[ushort.MaxValue + 1];
            this.byIdLen = new byte[ushort.MaxValue + 1];
            this.sCardType = new string[ushort.MaxValue + 1];
            this.bFlageE3Error = new bool[ushort.MaxValue + 1];
            this.bStartEndAddressError = new bool[ushort.MaxValue + 1];
            this.lStartAddress = new long[ushort.MaxValue + 1];
            this.lEndAddress = new long[ushort.MaxValue + 1];
            this.lNumOfBytes = new long[ushort.MaxValue + 1];
            this.lNumOfCards = new long[ushort.MaxValue + 1];
            // Two-dimensional: 20 bytes per transmitter, 65536 * 20 = 1,310,720 bytes in all.
            this.byRec = new byte[ushort.MaxValue + 1, 20];
            this.nDamagedRecs = new int[ushort.MaxValue + 1];
            this.nTotalCards = new int[ushort.MaxValue + 1];
            this.sCurrentDate = new string[ushort.MaxValue + 1];
            this.sCurrentTime = new string[ushort.MaxValue + 1];
            this.sCurrentCard = new string[ushort.MaxValue + 1];
            this.sCurrentRecord = new string[ushort.MaxValue + 1];

            this.sbStringBuilder = new System.Text.StringBuilder[ushort.MaxValue + 1];
        }

        /// <summary>
        /// Handles DisplayResponseMessageEvent event.
        /// </summary>
        private void CCalviTroSupport_DisplayResponseMessageEvent(CDisplayResponseMessage _CDisplayResponseMessage)
        {
        }

        /// <summary>
        /// Loops over all 65536 IDs, not only transmitters that have sent data.
        /// </summary>
        public void EnterDumpingMode()
        {
            for (int i = 0; i <= ushort.MaxValue; i++)
            {
                this.bDumpMemoryMode[i] = true;
                this.bFirstE3[i] = false;
                this.nRecPointer[i] = 0;
                this.byIdLen[i] = 0;
                this.bFlageE3Error[i] = false;
                this.bStartEndAddressError[i] = false;
                this.lStartAddress[i] = 0;
                this.lEndAddress[i] = 0;
                this.lNumOfBytes[i] = 0;
                this.lNumOfCards[i] = 0;
                this.nDamagedRecs[i] = 0;
                this.nTotalCards[i] = 0;

                // An existing builder is emptied and reused rather than replaced.
                if (sbStringBuilder[i] == null)
                {
                    sbStringBuilder[i] = new StringBuilder();
                }
                else
                {
                    sbStringBuilder[i].Remove(0, sbStringBuilder[i].Length);
                }
            }
        }

        /// <summary>
        /// Only clears the dump flag; counters and buffers keep their values until the next
        /// EnterDumpingMode.
        /// </summary>
        public void ExitDumpingMode()
        {
            for (int i = 0; i <= ushort.MaxValue; i++)
            {
                this.bDumpMemoryMode[i] = false;
            }
        }

        /// <summary>
        /// Handles CalviTroPacketReceived event.
        /// </summary>
        /// <param name="cCalviTroPacket">Instance of CCalviTroPacket class</param>
        public void CalviTroPacketReceived(CCalviTroPacket cCalviTroPacket)
        {
            // All state below is looked up by this ID, so packets from different transmitters do
            // not affect each other's parsing.
            ushort Id = cCalviTroPacket.usTransmitterID;

            foreach (byte byData in cCalviTroPacket.byData)
            {
                // Each 0xE3 toggles the detection flag and restarts the byte counter: an odd
                // number of consecutive 0xE3 bytes leaves the flag set, and an even number clears
                // it.
                if (byData == 0xE3)
                {
                    if (bPassingE3Detection[Id] == true)
                    {
                        bPassingE3Detection[Id] = false;
                    }
                    else
                    {
                        bPassingE3Detection[Id] = true;
                    }

                    byE3CounterDetection[Id] = 0;
                }
                else
                {
                    byE3CounterDetection[Id]++;
                    // After 0xE3 and then 11 other bytes, the counter reaches 11, which clears the
                    // flag and resets the counter to 0. So a run lasts at most 10 bytes, and the
                    // byte counter never wraps.
                    if (byE3CounterDetection[Id] > 10)
                    {
                        bPassingE3Detection[Id] = false;
                        byE3CounterDetection[Id] = 0;
                    }
                    // 0xAA, 0xAB or 0xAC end dump mode only while the detection flag is clear.
                    // After 0xE3 then 0xAA, the flag is set and dump mode stays on. If 0xAA is the
                    // 11th byte after 0xE3, the check above has already cleared the flag, so dump
                    // mode ends.
                    if (bPassingE3Detection[Id] == false)
                    {
                        if ((byData == 0xAA) || (byData == 0xAB) || (byData == 0xAC))
                        {
                            // Nothing in this method sets dump mode back on; EnterDumpingMode does
                            // that.
                            bDumpMemoryMode[Id] = false;
                        }
                    }
                }

                // The flag is read after the checks above, so the byte that ends dump mode is
                // itself given to BuildRecord.
                if (bDumpMemoryMode[Id] == true)
                {
                    DumpMemory(cCalviTroPacket.usTransmitterID, "", byData);
                }
                else
                {
                    BuildRecord(cCalviTroPacket.usTransmitterID, "", byData);
                }

                // Pumps the Windows message queue after every byte, which lets queued UI events
                // run before the rest of the packet is handled.
                Application.DoEvents();
            }
        }

        /// <summary>
        /// for test connection, default 1
        /// </summary>
        public byte[] ConnectionTest()
        {
            return ConnectionTest(1);
        }

        /// <summary>
        /// The frame is device number, 0x02, 0x12; the parameterless overload uses device 1.
        /// </summary>
        public byte[] ConnectionTest(byte byDeviceNumber)
        {
            byte[] byCommand = { 0x00, 0x02, 0x12 }; byCommand[0] = byDeviceNumber;
            return byCommand;
        }

        public byte[] SetMonitoring(bool bSetOn)
        {
            return SetMonitoring(1, bSetOn);
        }

        /// <summary>
        /// The on and off frames differ only in their last byte.
        /// </summary>
        public byte[] SetMonitoring(byte byDeviceNumber, bool bSetOn)
        {
            byte[] byCommand = null;
            if (bSetOn == true)
            {
                byCommand = new byte[] { 0x00, 0x02, 0x17, 0x54 };
                byCommand[0] = byDeviceNumber;
            }
            else
            {
                byCommand = new byte[] { 0x00, 0x02, 0x17, 0x46 };
                byCommand[0] = byDeviceNumber;
            }
            return byCommand;
        }

        public byte[] SetTime(byte byHour, byte byMinute, byte bySecond)
        {
            return SetTime(1, byHour, byMinute, bySecond);
        }

        public byte[] SetTime(byte byDeviceNumber, byte byHour, byte byMinute, byte bySecond)
        {
            // Converts each value to packed BCD, with tens in the high nibble and units in the
            // low: 45 becomes 4*16 + 5 = 69 = 0x45. Only 0 to 99 give valid digits; larger values
            // spill into the high nibble, and the cast drops any bits above 8.
            byHour = (byte)((byHour / 10) * 16 + (byHour % 10));
            byMinute = (byte)((byMinute / 10) * 16 + (byMinute % 10));
            bySecond = (byte)((bySecond / 10) * 16 + (bySecond % 10));

            // Fields run from the smallest unit up: second, minute, hour.
            byte[] byCommand = { 0, 0x02, 0x0a, bySecond, byMinute, byHour };
            byCommand[0] = byDeviceNumber;
            return byCommand;
        }

        public byte[] SetDate(byte byYear, byte byMonth, byte byDay, byte byDayOfWeek)
        {
            return SetDate(1, byYear, byMonth, byDay, byDayOfWeek);
        }

        public byte[] SetDate(byte byDeviceNumber, byte byYear, byte byMonth, byte byDay, byte byDayOfWeek)
        {
            // Same BCD conversion as SetTime, so the year is a two-digit value, for example 7
            // becomes 0x07. The day of week is passed through unconverted.
            byYear = (byte)((byYear / 10) * 16 + (byYear % 10));
            byMonth = (byte)((byMonth / 10) * 16 + (byMonth % 10));
            byDay = (byte)((byDay / 10) * 16 + (byDay % 10));

            // Fields run day of week, day, month, year.
            byte[] byCommand = { 0, 0x02, 0x0b, byDayOfWeek, byDay, byMonth, byYear };
            byCommand[0] = byDeviceNumber;
            return byCommand;
        }


        public byte[] ResetMemory()
        {
            return ResetMemory(1);
        }

        /// <summary>
        /// The parameterless overload targets device 1.
        /// </summary>
        public byte[] ResetMemory(byte byDeviceNumber)
        {
            byte[] byCommand = { 0x00, 0x02, 0x1b, 0x54 };
            byCommand[0] = byDeviceNumber;
            return byCommand;
        }

        /// <summary>
        /// Overloads without dates ask for the whole memory, and those with dates send a range. All
        /// of them go through DumpMemoryData, with device 1 when none is given.
        /// </summary>
        public byte[] Dump()
        {
            return DumpMemoryData(1, false, 0, 0, 0, 0, 0, 0);
        }

        public byte[] Dump(byte byDeviceNumber)
        {
            return DumpMemoryData(byDeviceNumber, false, 0, 0, 0, 0, 0, 0);
        }

        public byte[] Dump(byte byYearFrom, byte byMonthFrom, byte byDayFrom, byte byYearTo, byte byMonthTo, byte byDayTo)
        {
            return DumpMemoryData(1, true, byYearFrom, byMonthFrom, byDayFrom, byYearTo, byMonthTo, byDayTo);
        }

        public byte[] Dump(byte byDeviceNumber, byte byYearFrom, byte byMonthFrom, byte byDayFrom, byte byYearTo, byte byMonthTo, byte byDayTo)
        {
            return DumpMemoryData(byDeviceNumber, true, byYearFrom, byMonthFrom, byDayFrom, byYearTo, byMonthTo, byDayTo);
        }

        /// <summary>
        /// Dump all logs within specified date range
        /// </summary>
        private byte[] DumpMemoryData(byte byDeviceNumber, bool bFromToDateUsedValue, byte byYearFrom, byte byMonthFrom, byte byDayFrom, byte byYearTo, byte byMonthTo, byte byDayTo)
        {
            byte[] byCommand = null;

            // The date bytes are copied as passed, without the BCD conversion that SetDate
            // applies.
            if (bFromToDateUsedValue == true)
            {
                // Ten-byte frame: device, 0x02, 0x19, from day, month and year, to day, month and
                // year, then 0xfd.
                byCommand = new byte[] { 0x00, 0x02, 0x19, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0xfd };
                byCommand[0] = byDeviceNumber;
                byCommand[3] = byDayFrom;
                byCommand[4] = byMonthFrom;
                byCommand[5] = byYearFrom;
                byCommand[6] = byDayTo;
                byCommand[7] = byMonthTo;
                byCommand[8] = byYearTo;
            }
            else
            {
                // Four-byte frame with no date fields, also ending in 0xfd.
                byCommand = new byte[] { 0x00, 0x02, 0x0F, 0xfd };
                byCommand[0] = byDeviceNumber;
            }
            return byCommand;
        }
    }
}
