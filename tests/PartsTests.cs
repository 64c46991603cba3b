/*
 * Exercises the library's parts without the control: packet layout in both forms, CTransparency's
 * framing threads, the receive job's timeout, a CRequestConnection against a TestServer, the
 * locked collections and event-log output. The threaded tests start their workers, feed them data,
 * poll with WaitFor until an event has been recorded, and then stop the workers in a finally block
 * or by signalling an exit event. Handlers add to their lists under a lock, because they may be
 * called off the test thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static RalroVel.Tests.TestServer;

namespace RalroVel.Tests
{
    public sealed class PartsTests
    {
        [Fact]
        public void PacketsCompositeAndExtractInBothForms()
        {
            // Transmitter ID 5 gives the short form: the ID, low byte first, followed by the data.
            // So 5 with data 1, 2 becomes 5, 0, 1, 2.
            var transparent = new CCalviTroPacket { usTransmitterID = 5, byData = new byte[] { 1, 2 } };
            Assert.True(transparent.CompositePacket());
            Assert.Equal(new byte[] { 5, 0, 1, 2 }, transparent.byPacket);

            // ID 1024 gives the full form. The transmitter and receiver IDs come first, low byte
            // first (1024 is 0x00 0x04, 1025 is 0x01 0x04), then the device ID, then three bytes
            // for the command and response, then the data.
            var full = new CCalviTroPacket { usTransmitterID = 1024, usReceiverID = 1025, byDeviceID = 3, enCommandID = CCalviTroPacket.CalviTroCommand.gSetTime, enResponseID = CCalviTroPacket.CalviTroResponse.Ack, byData = new byte[] { 9 } };
            Assert.True(full.CompositePacket());
            Assert.Equal(new byte[] { 0x00, 0x04, 0x01, 0x04, 3, 4, 0, 0x10, 9 }, full.byPacket);

            // Extraction works from byPacket alone, and the leading ID decides which form is read
            // back.
            var extracted = new CCalviTroPacket { byPacket = full.byPacket };
            Assert.True(extracted.ExtractPacket());
            Assert.Equal(new object[] { (ushort)1024, (ushort)1025, (byte)3, CCalviTroPacket.CalviTroCommand.gSetTime, CCalviTroPacket.CalviTroResponse.Ack },
                new object[] { extracted.usTransmitterID, extracted.usReceiverID, extracted.byDeviceID, extracted.enCommandID, extracted.enResponseID });
            Assert.Equal(new byte[] { 9 }, extracted.byData);
            // SwapTransmission exchanges the two IDs in place.
            extracted.SwapTransmission();
            Assert.Equal(1025, extracted.usTransmitterID);
            Assert.Equal(1024, extracted.usReceiverID);

            // A short-form packet as a device would send it: ID 5, then one data byte.
            var fromDevice = new CCalviTroPacket { byPacket = new byte[] { 5, 0, 0xAA } };
            Assert.True(fromDevice.ExtractPacket());
            Assert.Equal(new byte[] { 0xAA }, fromDevice.byData);
            // ID 1024 needs the eight-byte full header, so a three-byte packet makes extraction
            // return false.
            Assert.False(new CCalviTroPacket { byPacket = new byte[] { 0x00, 0x04, 0x01 } }.ExtractPacket());
        }

        [Fact]
        public void FramesEscape7E81And00BothWays()
        {
            var sent = new List<byte>();
            var events = new List<CNetworkSendReceivedData>();
            bool bWriteFails = true;
            // The first write throws, as a closed socket would. The expected output below holds
            // only the second frame, so a failed write loses that frame and the transmitter goes
            // on with the next one.
            var transparency = new CTransparency(data => { lock (sent) { if (bWriteFails) { bWriteFails = false; throw new ObjectDisposedException("socket"); } sent.Add(data); } });
            transparency.FrameTransceiverEvent += data => { lock (events) events.Add(data); };
            transparency.StartTransmitingFrame();
            transparency.StartReceivingFrame();
            try
            {
                transparency.SendFrame(new byte[] { 9 });
                transparency.SendFrame(new byte[] { 1, 0x7E, 0x81, 0x00, 2 });
                WaitFor(() => { lock (events) return events.Any(data => data.bFrameSend); });
                // A leading 0x7E and a trailing 0x81 wrap the frame, and each 0x7E, 0x81 or 0x00
                // inside it gets a 0x00 in front. So 1, 7E, 81, 00, 2 becomes 7E 1 00 7E 00 81 00
                // 00 2 81.
                Assert.Equal(new byte[] { 0x7E, 1, 0, 0x7E, 0, 0x81, 0, 0, 2, 0x81 }, sent);

                // The bytes go in as two pieces, split just after an escaped 0x7E. The receiver
                // has to carry the half-built frame across calls.
                transparency.ReceiveTransparency(sent.Take(4).ToArray());
                transparency.ReceiveTransparency(sent.Skip(4).ToArray());
                WaitFor(() => { lock (events) return events.Any(data => data.bFrameReceived); });
                // Exactly one frame arrives, with its escapes removed.
                Assert.Equal(new byte[] { 1, 0x7E, 0x81, 0x00, 2 }, events.Single(data => data.bFrameReceived).byFrame);
            }
            finally
            {
                // Stopping both threads in finally ends them even when an assertion fails.
                transparency.StopTransmitingFrame();
                transparency.StopReceivingFrame();
            }
        }

        [Fact]
        public void AnUnfinishedFrameTimesOut()
        {
            var syncEvents = new CTransparency.CSyncEvents();
            var queue = new CQUEUE();
            var job = new CTransparency.CSendReceiveJobClass(syncEvents, null, queue);
            job.nReceiverTimeout = 2000000;
            var responses = new List<CTransparency.CSendReceiveResponseClass>();
            job.SendReceiveCompleteDG += response => { lock (responses) responses.Add(response); };
            var receiver = new Thread(job.Receive);
            receiver.Start();

            // The data has a start flag and one byte but no closing 0x81, so this frame can only
            // end by timing out.
            queue.Data = new byte[] { 0x7E, 0x01 };
            // Setting DataAvailableEvent after filling the queue tells the job there is something
            // to read.
            syncEvents.DataAvailableEvent.Set();
            // Exactly one response, marked as a reception timeout, has to arrive within WaitFor's
            // 15 seconds.
            WaitFor(() => { lock (responses) return responses.Count == 1; });
            Assert.True(responses[0].bReceptionTimeout);
            // ExitThreadEvent ends Receive, so the thread should join within five seconds.
            syncEvents.ExitThreadEvent.Set();
            Assert.True(receiver.Join(5000));
        }

        [Fact]
        public void ARequestConnectionTagsSendsReceivesAndReleases()
        {
            using (var server = new TestServer())
            {
                var connection = new CRequestConnection("127.0.0.1", server.Port, "T", 1000, false);
                var states = new List<CommunicationCurrentState>();
                var received = new List<byte[]>();
                connection.ChannelStateChanged += (port, ip, state) => { lock (states) states.Add(state); };
                connection.DataReceivedEvent += (port, ip, data) => { lock (received) received.Add(data); };

                connection.NetworkConnectionRequest();
                server.Accept();
                // Before any framing, the client sends its tag as UTF-16 little-endian between two
                // 0xFF 0xFF pairs. "T" becomes 'T', 0.
                Assert.Equal(new byte[] { 0xFF, 0xFF, (byte)'T', 0, 0xFF, 0xFF }, server.Read(6));
                WaitFor(() => { lock (states) return states.Contains(CommunicationCurrentState.Connected); });
                // Data sent after connecting goes out framed. The 0x81 is escaped on the wire, and
                // ReadFrame removes the escape.
                connection.NetworkConnectionSendData(new byte[] { 1, 0x81 });
                Assert.Equal(new byte[] { 1, 0x81 }, server.ReadFrame());
                // The reply's 0x00 is escaped on the wire and reaches DataReceivedEvent unescaped,
                // as 2, 0.
                server.WriteFrame(2, 0);
                WaitFor(() => { lock (received) return received.Count == 1; });
                Assert.Equal(new byte[] { 2, 0 }, received[0]);

                connection.NetworkConnectionRelease();
                // A release ends with Disconnected as the last state raised.
                WaitFor(() => { lock (states) return states.Last() == CommunicationCurrentState.Disconnected; });
            }
        }

        [Fact]
        public void CollectionsTakeAdditionsFromManyThreads()
        {
            var list = new CARRAYLIST();
            var table = new CHASHTABLE();
            var queue = new CQUEUE();
            // 200 concurrent additions go to each collection, and the counts show that none were
            // lost.
            Parallel.For(0, 200, i => { list.Add((byte)(i % 256)); table.Add(i, i * 2); queue.Data = i; });
            Assert.Equal(200, list.Count);
            Assert.Equal(200, table.Count);
            Assert.Equal(200, queue.Count);

            // Add refuses a key that is already present and returns false rather than throwing.
            Assert.False(table.Add(5, 0));
            object value = null;
            // Value returns the stored value through ref and reports whether the key exists. Key 5
            // was stored with 10.
            Assert.True(table.Value(5, ref value));
            Assert.Equal(10, value);
            Assert.True(table.Remove(5));
            Assert.False(table.ContainsKey(5));

            var unsorted = new CARRAYLIST(new byte[] { 3, 1, 2 });
            // Seek finds an item and leaves it, while Get finds it and removes it. After both,
            // only 1 and 2 remain, still in insertion order.
            Assert.Equal((byte)3, unsorted.Seek((byte)3));
            Assert.Equal((byte)3, unsorted.Get((byte)3));
            Assert.Equal(new byte[] { 1, 2 }, unsorted.ReadAllToByte());

            var entries = table.GetEnumerator();
            Assert.True(entries.MoveNext());
            // Adding during an enumeration doesn't make the next MoveNext throw, as a plain
            // Hashtable enumerator would.
            table.Add(500, 0);
            Assert.True(entries.MoveNext());

            var fifo = new CQUEUE();
            // Setting Data enqueues and reading it dequeues. PeekData reads the head without
            // removing it, and an empty queue reads as null.
            fifo.Data = "a";
            fifo.Data = "b";
            Assert.Equal("a", fifo.PeekData);
            Assert.Equal("a", fifo.Data);
            Assert.Equal("b", fifo.Data);
            Assert.Null(fifo.Data);
        }

        [Fact]
        public void LogsGoToTheApplicationEventLog()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // This points Mono's event log at a private folder, so the entries written below land
            // there and can be read back.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            try
            {
                var job = new CTransparency.CSendReceiveJobClass(new CTransparency.CSyncEvents(), null, new CQUEUE());
                // The spaces around the message are trimmed, as the expected "Error broken" shows.
                job.LogError(" broken ");
                job.LogWarning("odd");
                job.LogInformation("fine");

                // Only entries from the job's source count, so other writers to the log don't
                // disturb the comparison.
                var entries = new EventLog("Application", ".").Entries.Cast<EventLogEntry>().Where(entry => entry.Source == "NetworkConnection.CTransparency");
                Assert.Equal(new[] { "Error broken", "Warning odd", "Information fine" }, entries.Select(entry => entry.EntryType + " " + entry.Message));
            }
            finally
            {
                // Clearing the variable and deleting the folder keep the redirect out of later
                // tests.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
                Directory.Delete(folder, true);
            }
        }
    }
}
