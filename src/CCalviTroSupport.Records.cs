using System;
using System.Text;

namespace RalroVel
{
    /// <summary>
    /// Turns the bytes of a PX-series device into records (E3, card, time, date, type, E3) and replies.
    /// </summary>
    public sealed partial class CCalviTroSupport
    {
        /// <summary>
        /// Collects a byte of a live record or of a reply and raises a row or a message for it.
        /// A reply that ends a dump also hands over the records collected by DumpMemory.
        /// </summary>
        private void BuildRecord(ushort usTransmitterID, string sIP, byte byData)
        {
            CDisplayResponseMessage cDisplayResponseMessage = new CDisplayResponseMessage();
            cDisplayResponseMessage.bShowDeviceID = true;
            cDisplayResponseMessage.usTransmitterID = usTransmitterID;

            if (CollectRecord(usTransmitterID, byData) == 1)
            {
                cDisplayResponseMessage.bAddParameters1 = true;
                cDisplayResponseMessage.oParameters1 = RecordFields(usTransmitterID);
            }
            else if ((this.bFirstE3[usTransmitterID] == false) && ((byData == 0xAA) || (byData == 0xAB) || (byData == 0xAC)))
            {
                cDisplayResponseMessage.bShowMessage = true;
                cDisplayResponseMessage.sMessage = (byData == 0xAA) ? "Done" : ((byData == 0xAB) ? "Failed" : "Memory is empty");

                if ((this.nTotalCards[usTransmitterID] + this.nDamagedRecs[usTransmitterID]) > 0)
                {
                    cDisplayResponseMessage.bSaveDataToFile = true;
                    cDisplayResponseMessage.sbData = new StringBuilder(this.sbStringBuilder[usTransmitterID].ToString());
                    cDisplayResponseMessage.sMessage = this.nTotalCards[usTransmitterID].ToString() + " records, " + this.nDamagedRecs[usTransmitterID].ToString() + " damaged";
                    this.nTotalCards[usTransmitterID] = 0;
                    this.nDamagedRecs[usTransmitterID] = 0;
                }
            }
            else
            {
                return;
            }

            DisplayResponseMessageEvent(cDisplayResponseMessage);
        }

        /// <summary>
        /// Collects a byte of a dumped record; a good record is kept as one line, a damaged one only counted.
        /// </summary>
        private void DumpMemory(ushort usTransmitterID, string sIP, byte byData)
        {
            switch (CollectRecord(usTransmitterID, byData))
            {
                case 1:
                    this.sbStringBuilder[usTransmitterID].AppendLine(string.Join(",", RecordFields(usTransmitterID)));
                    this.nTotalCards[usTransmitterID]++;
                    break;
                case -1:
                    this.nDamagedRecs[usTransmitterID]++;
                    break;
            }
        }

        /// <summary>
        /// The last good record of the device as text: card, date, time, code and type.
        /// </summary>
        private string[] RecordFields(ushort usTransmitterID)
        {
            return new string[] { this.sCardNumber[usTransmitterID], this.sdate[usTransmitterID], this.sTime[usTransmitterID], this.sInOutTypeCode[usTransmitterID], this.sInOutType[usTransmitterID] };
        }

        /// <summary>
        /// Keeps the 10 bytes between two 0xE3 markers in byRec. Returns 1 when they made a good record,
        /// now decoded into the device's fields, -1 when the record was damaged, 0 otherwise.
        /// </summary>
        private int CollectRecord(ushort usTransmitterID, byte byData)
        {
            if (this.bFirstE3[usTransmitterID] == false)
            {
                if (byData == 0xE3)
                {
                    this.bFirstE3[usTransmitterID] = true;
                    this.nRecPointer[usTransmitterID] = 0;
                }
                return 0;
            }

            if ((byData != 0xE3) && (this.nRecPointer[usTransmitterID] < 10))
            {
                this.byRec[usTransmitterID, this.nRecPointer[usTransmitterID]++] = byData;
                return 0;
            }

            // The closing marker, or a byte past the 10 that a record holds
            this.bFirstE3[usTransmitterID] = false;
            if ((byData != 0xE3) || (this.nRecPointer[usTransmitterID] != 10))
            {
                return -1;
            }

            // Card, minute, hour, day, month and year are BCD; the last byte is an EntryType code
            for (int i = 0; i < 9; i++)
            {
                if (((this.byRec[usTransmitterID, i] >> 4) > 9) || ((this.byRec[usTransmitterID, i] & 0x0F) > 9))
                {
                    return -1;
                }
            }
            if (Enum.IsDefined(typeof(EntryType), this.byRec[usTransmitterID, 9]) == false)
            {
                return -1;
            }

            this.sCardNumber[usTransmitterID] = "";
            for (int i = 0; i < 4; i++)
            {
                this.sCardNumber[usTransmitterID] += this.byRec[usTransmitterID, i].ToString("X2");
            }
            this.sTime[usTransmitterID] = this.byRec[usTransmitterID, 5].ToString("X2") + ":" + this.byRec[usTransmitterID, 4].ToString("X2");
            this.sdate[usTransmitterID] = this.byRec[usTransmitterID, 8].ToString("X2") + "/" + this.byRec[usTransmitterID, 7].ToString("X2") + "/" + this.byRec[usTransmitterID, 6].ToString("X2");
            this.sInOutTypeCode[usTransmitterID] = this.byRec[usTransmitterID, 9].ToString("X2");
            this.sInOutType[usTransmitterID] = ((EntryType)this.byRec[usTransmitterID, 9]).ToString().Substring(3);
            return 1;
        }
    }
}
