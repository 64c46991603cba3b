/*
 * Checks CCalviTroSupport through its public calls: the bytes each command builder returns, and
 * the messages it raises as device bytes arrive. Each test gets a fresh support object whose
 * DisplayResponseMessageEvent adds to messages, and Receive feeds bytes as if sent by device 7.
 * Dumps are framed by EnterDumpingMode, and a reply byte makes the collected lines and counts
 * appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace RalroVel.Tests
{
    public sealed class CalviTroSupportTests
    {
        /// <summary>
        /// Card 12345678, minute 41, hour 09, day 18, month 12 and year 26 in BCD, then type 0xED,
        /// which the tests expect to be named Normal; it decodes to date 26/12/18 and time 09:41.
        /// </summary>
        private static readonly byte[] Record = { 0xE3, 0x12, 0x34, 0x56, 0x78, 0x41, 0x09, 0x18, 0x12, 0x26, 0xED, 0xE3 };
        private readonly CCalviTroSupport support = new CCalviTroSupport();
        private readonly List<CDisplayResponseMessage> messages = new List<CDisplayResponseMessage>();

        public CalviTroSupportTests()
        {
            support.DisplayResponseMessageEvent += message => messages.Add(message);
        }

        private void Receive(params byte[] data)
        {
            support.CalviTroPacketReceived(new CCalviTroPacket { usTransmitterID = 7, byData = data });
        }

        [Fact]
        public void DeviceCommandsAreBuiltWithBcdAndTheDeviceNumber()
        {
            Assert.Equal(new byte[] { 1, 0x02, 0x12 }, support.ConnectionTest());
            Assert.Equal(new byte[] { 1, 0x02, 0x17, 0x54 }, support.SetMonitoring(true));
            Assert.Equal(new byte[] { 3, 0x02, 0x17, 0x46 }, support.SetMonitoring(3, false));
            // Time goes out in BCD with the order reversed, so 12:34:56 becomes 56 34 12; the date
            // puts day of week 5 first.
            Assert.Equal(new byte[] { 1, 0x02, 0x0A, 0x56, 0x34, 0x12 }, support.SetTime(12, 34, 56));
            Assert.Equal(new byte[] { 1, 0x02, 0x0B, 5, 0x18, 0x12, 0x26 }, support.SetDate(26, 12, 18, 5));
            Assert.Equal(new byte[] { 1, 0x02, 0x1B, 0x54 }, support.ResetMemory());
            Assert.Equal(new byte[] { 1, 0x02, 0x0F, 0xFD }, support.Dump());
            Assert.Equal(new byte[] { 4, 0x02, 0x0F, 0xFD }, support.Dump(4));
            // The range dump carries start day 2, month 1, year 26 and end 31, 12, 26 as plain
            // binary, not BCD, then 0xFD.
            Assert.Equal(new byte[] { 1, 0x02, 0x19, 2, 1, 26, 31, 12, 26, 0xFD }, support.Dump(26, 1, 2, 26, 12, 31));
        }

        [Fact]
        public void LiveRecordsRaiseRowsAndRepliesRaiseMessages()
        {
            // Each reply byte after the record gives its own message, and none saves a file,
            // because live records are not counted.
            Receive(Record.Concat(new byte[] { 0xAA, 0xAB, 0xAC }).ToArray());
            Assert.Equal(4, messages.Count);
            Assert.True(messages.All(message => message.bShowDeviceID && message.usTransmitterID == 7));
            Assert.True(messages[0].bAddParameters1);
            Assert.Equal(new[] { "12345678", "26/12/18", "09:41", "ED", "Normal" }, (string[])messages[0].oParameters1);
            Assert.Equal(new[] { "Done", "Failed", "Memory is empty" }, messages.Skip(1).Select(message => message.sMessage));
            Assert.True(messages.Skip(1).All(message => message.bShowMessage && !message.bSaveDataToFile));
        }

        [Fact]
        public void ADumpHandsOverItsLinesWithTheCounts()
        {
            support.EnterDumpingMode();
            Receive(Record);
            // The marker and nine record bytes, then 0xE2 as the type, so the second line ends in
            // E2,In; 0xAA ends the dump.
            Receive(Record.Take(10).Concat(new byte[] { 0xE2, 0xE3, 0xAA }).ToArray());
            support.ExitDumpingMode();

            var message = Assert.Single(messages);
            Assert.True(message.bSaveDataToFile);
            Assert.Equal("2 records, 0 damaged", message.sMessage);
            Assert.Equal("12345678,26/12/18,09:41,ED,Normal" + Environment.NewLine + "12345678,26/12/18,09:41,E2,In" + Environment.NewLine, message.sbData.ToString());
        }

        [Fact]
        public void DamagedDumpRecordsAreCountedAndLeftOut()
        {
            support.EnterDumpingMode();
            Receive(Record);
            // Damaged cases: one byte short before the closing marker, then a card byte 0x1A that
            // is not BCD, then a type 0x11 that the test expects EntryType not to define.
            Receive(0xE3, 0x12, 0x34, 0x56, 0x78, 0x41, 0x09, 0x18, 0x12, 0xED, 0xE3);
            Receive(0xE3, 0x1A, 0x34, 0x56, 0x78, 0x41, 0x09, 0x18, 0x12, 0x26, 0xED, 0xE3);
            Receive(0xE3, 0x12, 0x34, 0x56, 0x78, 0x41, 0x09, 0x18, 0x12, 0x26, 0x11, 0xE3);
            Receive(0xAA);

            var message = Assert.Single(messages);
            Assert.Equal("1 records, 3 damaged", message.sMessage);
            Assert.Equal("12345678,26/12/18,09:41,ED,Normal" + Environment.NewLine, message.sbData.ToString());

            // The first reply reset both counts to zero, so a second one saves nothing.
            Receive(0xAA);
            Assert.False(messages[1].bSaveDataToFile);
        }

        [Fact]
        public void ARecordSplitAcrossPacketsMakesOneRow()
        {
            // Five bytes leave the record open, so no row until the rest arrives.
            Receive(Record.Take(5).ToArray());
            Assert.Empty(messages);
            Receive(Record.Skip(5).ToArray());
            Assert.Equal("12345678", ((string[])Assert.Single(messages).oParameters1)[0]);
        }

        [Fact]
        public void AnEmptyDumpSavesNothing()
        {
            support.EnterDumpingMode();
            Receive(0xAC);
            var message = Assert.Single(messages);
            Assert.Equal("Memory is empty", message.sMessage);
            Assert.False(message.bSaveDataToFile);
        }
    }
}
