/*
 * Acts as the server side over loopback for the tests. It listens, accepts one client, reads raw
 * bytes or framed packets, and writes framed replies with the same escaping the client uses. A
 * frame starts with 0x7E and ends with 0x81, and each of those two bytes or a 0x00 inside it gets
 * a 0x00 in front. WaitFor is the polling helper the tests use for anything that happens on other
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalroVel.Tests
{
    /// <summary>
    /// Plays the server on 127.0.0.1: reads what really leaves the client and writes framed answers.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        public readonly TcpListener Listener;
        public TcpClient Client;
        private NetworkStream Stream;

        public TestServer(int port = 0)
        {
            // Port 0 lets the system pick a free port, and the retry test passes a known port to
            // listen on it again.
            Listener = new TcpListener(IPAddress.Loopback, port);
            Listener.Start();
        }

        public ushort Port
        {
            get { return (ushort)((IPEndPoint)Listener.LocalEndpoint).Port; }
        }

        public void Accept()
        {
            // The test fails if no client connects within 15 seconds, and later reads also time
            // out after 15 seconds.
            var accepting = Listener.AcceptTcpClientAsync();
            Assert.True(accepting.Wait(15000), "the client did not connect");
            Client = accepting.Result;
            Stream = Client.GetStream();
            Stream.ReadTimeout = 15000;
        }

        public byte[] Read(int count)
        {
            var data = new byte[count];
            for (int read = 0; read < count; )
            {
                // Stream.Read can return fewer bytes than asked for, so the loop goes on, and 0
                // means the client closed the connection.
                int n = Stream.Read(data, read, count - read);
                Assert.True(n > 0, "the client closed the connection");
                read += n;
            }
            return data;
        }

        public byte[] ReadFrame()
        {
            Assert.Equal(0x7E, Read(1)[0]);
            var packet = new List<byte>();
            for (byte b = Read(1)[0]; b != 0x81; b = Read(1)[0])
            {
                // A 0x00 means the next byte is taken as data, even when it is 0x7E, 0x81 or 0x00.
                packet.Add(b == 0x00 ? Read(1)[0] : b);
            }
            return packet.ToArray();
        }

        public void WriteFrame(params byte[] packet)
        {
            var frame = new List<byte> { 0x7E };
            foreach (byte b in packet)
            {
                if (b == 0x7E || b == 0x81 || b == 0x00)
                {
                    frame.Add(0x00);
                }
                frame.Add(b);
            }
            frame.Add(0x81);
            Stream.Write(frame.ToArray(), 0, frame.Count);
        }

        public void Dispose()
        {
            // Client stays null when no connection was accepted.
            if (Client != null)
            {
                Client.Close();
            }
            Listener.Stop();
        }

        /// <summary>
        /// Waits, pumping the UI thread's messages, until the condition holds.
        /// </summary>
        public static void WaitFor(Func<bool> condition, double seconds = 15)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                // Running pending messages lets anything queued on this thread's message loop run
                // while the test waits.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
