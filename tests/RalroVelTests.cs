/*
 * Drives the RalroVel control through its public properties, methods and events while the test
 * acts as the server. Each test checks both the bytes on the wire and what the control reports
 * back. xUnit builds a fresh instance for each test, so every test gets its own form, control and
 * listening TestServer, and Dispose tears them down. Connect is the shared handshake: start the
 * control, accept its socket, check the tag bytes and wait for Connected. Handlers record state
 * changes and packets under a lock, and the copying helpers read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static RalroVel.Tests.TestServer;

namespace RalroVel.Tests
{
    /// <summary>
    /// The control hosted on a form, as a program hosts it, against a server played by the test.
    /// </summary>
    public sealed class RalroVelTests : IDisposable
    {
        /// <summary>
        /// The field isn't readonly because the retry test replaces it with a new server on the
        /// same port.
        /// </summary>
        private TestServer server = new TestServer();
        private readonly Form form = new Form();
        private readonly RalroVel control = new RalroVel();
        private readonly List<CommunicationCurrentState> states = new List<CommunicationCurrentState>();
        private readonly List<CCalviTroPacket> packets = new List<CCalviTroPacket>();

        public RalroVelTests()
        {
            form.Controls.Add(control);
            form.Show();
            control.ClientStateChangedEvent += state => { lock (states) states.Add(state); };
            control.PacketReceivedEvent += packet => { lock (packets) packets.Add(packet); };
            // Running is left false here, so each test decides when the control starts connecting.
            control.ServerIP = "127.0.0.1";
            control.ServerPort = server.Port;
            control.ClientTag = "Tag";
        }

        public void Dispose()
        {
            // Disposing the form releases the connection. The wait for Disconnected comes before
            // the server is disposed, so the release finishes against a live server.
            form.Dispose();
            WaitFor(() => control.CurrentState == CommunicationCurrentState.Disconnected);
            server.Dispose();
        }

        private CommunicationCurrentState[] States()
        {
            // Handlers append under this list's lock, so a read takes a copy under the same lock.
            lock (states) return states.ToArray();
        }

        private CCalviTroPacket[] Packets()
        {
            lock (packets) return packets.ToArray();
        }

        private void Connect()
        {
            // After a reconnect or a retry, Running is already true and the control connects on
            // its own.
            if (!control.Running)
            {
                control.Running = true;
            }
            server.Accept();
            // "Tag" arrives as UTF-16 little-endian ('T', 0, 'a', 0, 'g', 0) between 0xFF 0xFF
            // pairs, which makes ten bytes.
            Assert.Equal(new byte[] { 0xFF, 0xFF, (byte)'T', 0, (byte)'a', 0, (byte)'g', 0, 0xFF, 0xFF }, server.Read(10));
            WaitFor(() => control.CurrentState == CommunicationCurrentState.Connected);
        }

        private string TextOf(string name)
        {
            // The search covers child controls at any depth and takes the first match for the
            // name.
            return control.Controls.Find(name, true)[0].Text;
        }

        [Fact]
        public void RunningConnectsWithTheTagFirstAndStoppingOrClosingReleases()
        {
            // LoopTest is sent from the Connected handler, so a 0, 0 frame follows every
            // connection in this test, the second one included.
            control.ClientStateChangedEvent += state =>
            {
                if (state == CommunicationCurrentState.Connected)
                {
                    control.LoopTest();
                }
            };
            Connect();
            Assert.Equal(new byte[] { 0, 0 }, server.ReadFrame());
            WaitFor(() => TextOf("txtCurrentStatus") == "Connected");
            Assert.Equal(server.Port.ToString(), TextOf("txtPortNumber"));
            Assert.Equal("127.0.0.1", TextOf("txtIPAddress"));

            control.Running = false;
            WaitFor(() => control.CurrentState == CommunicationCurrentState.Disconnected);
            // Stopping goes through Disconnecting to Disconnected, and these four states are
            // exactly all that was raised, in this order.
            Assert.Equal(new[] { CommunicationCurrentState.Connecting, CommunicationCurrentState.Connected, CommunicationCurrentState.Disconnecting, CommunicationCurrentState.Disconnected }, States());

            control.Running = true;
            Connect();
            Assert.Equal(new byte[] { 0, 0 }, server.ReadFrame());
            // Closing the form also releases the connection. The server then reads 0 bytes, which
            // means the client closed its socket.
            form.Close();
            WaitFor(() => control.CurrentState == CommunicationCurrentState.Disconnected);
            Assert.Equal(0, server.Client.GetStream().Read(new byte[1], 0, 1));
        }

        [Fact]
        public void RetriesEveryReconnectingTimeoutAndAfterTheServerCloses()
        {
            // The port is kept so that a new server can listen on it after this one is disposed
            // and nothing is listening.
            ushort port = server.Port;
            server.Dispose();
            control.ReconnectingTimeout = 1;
            control.Running = true;
            // With ReconnectingTimeout at 1, two Failed states must appear within 2.5 seconds, so
            // the control retries failed attempts without any help.
            WaitFor(() => States().Count(state => state == CommunicationCurrentState.Failed) == 2, 2.5);

            server = new TestServer(port);
            Connect();
            // Closing the server's end makes the control fail. Because Running stays true, it then
            // connects again by itself.
            server.Client.Close();
            WaitFor(() => control.CurrentState == CommunicationCurrentState.Failed);
            Connect();
        }

        [Fact]
        public void AnAddressTheCheckRejectsFailsLikeARefusalAndTheNextServerIPConnects()
        {
            // An empty ServerIP goes through the same Failed-and-retry path as a refused
            // connection, and the status box shows Failed.
            control.ServerIP = "";
            control.ReconnectingTimeout = 1;
            control.Running = true;
            WaitFor(() => States().Count(state => state == CommunicationCurrentState.Failed) == 2, 2.5);
            WaitFor(() => TextOf("txtCurrentStatus") == "Failed");

            // The next retry picks up the new ServerIP without the control being restarted.
            control.ServerIP = "127.0.0.1";
            Connect();
        }

        [Fact]
        public void ServerQueriesGoOutFramedAndTheAnswersAreRaised()
        {
            Connect();
            control.LoopTest();
            control.GetClientID();
            control.GetClientIDList();
            control.GetDeviceIDList();
            control.GetCameraIDList();
            // Each query is a frame holding only a two-byte ID, low byte first: 0 for the loop
            // test, then 1023, 1022, 1021 and 1020.
            Assert.Equal(new byte[] { 0x00, 0x00 }, server.ReadFrame());
            Assert.Equal(new byte[] { 0xFF, 0x03 }, server.ReadFrame());
            Assert.Equal(new byte[] { 0xFE, 0x03 }, server.ReadFrame());
            Assert.Equal(new byte[] { 0xFD, 0x03 }, server.ReadFrame());
            Assert.Equal(new byte[] { 0xFC, 0x03 }, server.ReadFrame());

            // A host handler that throws on the 1023 packet must not stop the next packet from
            // being raised. The recording handler was attached first, so it still sees both
            // packets.
            control.PacketReceivedEvent += packet => { if (packet.usTransmitterID == 1023) throw new InvalidOperationException("a host's handler fails"); };
            // 1023 comes back in the short form with data 0x00 0x04. 1020 comes with no data at
            // all, which gives a null byData.
            server.WriteFrame(0xFF, 0x03, 0x00, 0x04);
            server.WriteFrame(0xFC, 0x03);
            WaitFor(() => Packets().Length == 2);
            Assert.Equal(1023, Packets()[0].usTransmitterID);
            Assert.Equal(new byte[] { 0x00, 0x04 }, Packets()[0].byData);
            Assert.Equal(1020, Packets()[1].usTransmitterID);
            Assert.Null(Packets()[1].byData);
        }

        [Fact]
        public void SendCommandSendsOrHandsBackAndBadPacketsComeBackMarked()
        {
            // Before connecting, the packet is handed straight back through PacketReceivedEvent as
            // the same object, with its transmitter ID changed to 1.
            var offline = new CCalviTroPacket { usTransmitterID = 5, byData = new byte[] { 1, 2, 0x12 } };
            control.SendCommand(offline);
            Assert.Same(offline, Packets()[0]);
            Assert.Equal(1, offline.usTransmitterID);

            // 65534 data bytes can't be composed, so the packet comes back marked
            // PacketCompositeError.
            var tooLong = new CCalviTroPacket { usTransmitterID = 5, byData = new byte[65534] };
            control.SendCommand(tooLong);
            Assert.Equal(CCalviTroPacket.CalviTroResponse.PacketCompositeError, Packets()[1].enResponseID);

            Connect();
            control.SendCommand(new CCalviTroPacket { usTransmitterID = 1024, usReceiverID = 1025, byDeviceID = 1, enCommandID = CCalviTroPacket.CalviTroCommand.gGetDate, byData = new byte[] { 0x7E } });
            // The full-form command goes out framed. Its 0x7E data byte is escaped on the wire,
            // and ReadFrame removes the escape.
            Assert.Equal(new byte[] { 0x00, 0x04, 0x01, 0x04, 0x01, 0x01, 0x00, 0x00, 0x7E }, server.ReadFrame());

            // A single byte can't be extracted, so it is raised as a packet marked
            // PacketExtractionError.
            server.WriteFrame(0x05);
            WaitFor(() => Packets().Length == 3);
            Assert.Equal(CCalviTroPacket.CalviTroResponse.PacketExtractionError, Packets()[2].enResponseID);
        }
    }
}
