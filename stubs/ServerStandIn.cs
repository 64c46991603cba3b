/*
 * STAND-IN, not the real product: a plain replacement for the server that RalroVel connects to and
 * for the PX-series devices behind it, so that the library can be tried on one machine. It does what
 * the library expects and nothing more: the tag, 7E-81 framing, client IDs from 1024, the
 * five queries, device commands, full packets routed by usReceiverID, and cards held to a device as
 * lines "<device ID> <card> [<TT hex>]" on standard input.
 * Usage: mono ServerStandIn.exe [port (10000)] [device ID (1)] ...   Listens on 127.0.0.1 only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RalroVel;

namespace ServerStandIn
{
    /// <summary>
    /// One device behind the stand-in: its memory, monitoring flag and clock.
    /// </summary>
    public sealed class CDevice
    {
        public List<byte[]> lRecords = new List<byte[]>();
        public bool bMonitoring = false;
        public TimeSpan tsClockOffset = TimeSpan.Zero;

        public DateTime Now
        {
            get { return DateTime.Now + tsClockOffset; }
        }
    }

    public static class CServerStandIn
    {
        private static readonly object oLock = new object();
        private static readonly SortedDictionary<ushort, NetworkStream> dClients = new SortedDictionary<ushort, NetworkStream>();
        private static readonly SortedDictionary<ushort, CDevice> dDevices = new SortedDictionary<ushort, CDevice>();
        private static ushort usNextClientID = 1024;

        public static void Main(string[] args)
        {
            int nPort = (args.Length > 0) ? int.Parse(args[0]) : 10000;
            for (int i = 1; i < args.Length; i++)
            {
                dDevices[ushort.Parse(args[i])] = new CDevice();
            }
            if (dDevices.Count == 0)
            {
                dDevices[1] = new CDevice();
            }

            TcpListener cListener = new TcpListener(IPAddress.Loopback, nPort);
            cListener.Start();
            Log("listening on 127.0.0.1:" + nPort + ", devices " + string.Join(" ", dDevices.Keys));
            new Thread(() => Accept(cListener)) { IsBackground = true }.Start();

            string sLine;
            while ((sLine = Console.ReadLine()) != null)
            {
                HoldCard(sLine.Trim());
            }
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Log(string sMessage)
        {
            lock (oLock)
            {
                Console.WriteLine(sMessage);
            }
        }

        private static void Accept(TcpListener cListener)
        {
            while (true)
            {
                TcpClient cClient = cListener.AcceptTcpClient();
                ushort usClientID;
                lock (oLock)
                {
                    usClientID = usNextClientID++;
                }
                Log("client " + usClientID + " connected from " + cClient.Client.RemoteEndPoint);
                new Thread(() => Serve(cClient, usClientID)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Reads the tag, then one frame after another, until the client goes away.
        /// </summary>
        private static void Serve(TcpClient cClient, ushort usClientID)
        {
            NetworkStream cStream = cClient.GetStream();
            try
            {
                if ((ReadByte(cStream) != 0xFF) || (ReadByte(cStream) != 0xFF))
                {
                    throw new IOException("no tag");
                }
                List<byte> lTag = new List<byte>();
                while (true)
                {
                    byte byLow = ReadByte(cStream);
                    byte byHigh = ReadByte(cStream);
                    if ((byLow == 0xFF) && (byHigh == 0xFF))
                    {
                        break;
                    }
                    lTag.Add(byLow);
                    lTag.Add(byHigh);
                }
                Log("client " + usClientID + " tag \"" + Encoding.Unicode.GetString(lTag.ToArray()) + "\"");
                lock (oLock)
                {
                    dClients[usClientID] = cStream;
                }

                List<byte> lFrame = new List<byte>();
                bool bStarted = false;
                bool bEscaped = false;
                while (true)
                {
                    byte byData = ReadByte(cStream);
                    if (bEscaped)
                    {
                        lFrame.Add(byData);
                        bEscaped = false;
                    }
                    else if (byData == 0x7E)
                    {
                        bStarted = true;
                        lFrame.Clear();
                    }
                    else if (bStarted && (byData == 0x00))
                    {
                        bEscaped = true;
                    }
                    else if (bStarted && (byData == 0x81))
                    {
                        bStarted = false;
                        Handle(usClientID, lFrame.ToArray());
                    }
                    else if (bStarted)
                    {
                        lFrame.Add(byData);
                    }
                }
            }
            catch (IOException)
            {
            }
            lock (oLock)
            {
                dClients.Remove(usClientID);
            }
            cClient.Close();
            Log("client " + usClientID + " closed");
        }

        private static byte ReadByte(NetworkStream cStream)
        {
            int nByte = cStream.ReadByte();
            if (nByte < 0)
            {
                throw new IOException("closed");
            }
            return (byte)nByte;
        }

        private static void Send(ushort usClientID, byte[] byPacket)
        {
            List<byte> lFrame = new List<byte>();
            lFrame.Add(0x7E);
            foreach (byte byData in byPacket)
            {
                if ((byData == 0x7E) || (byData == 0x81) || (byData == 0x00))
                {
                    lFrame.Add(0x00);
                }
                lFrame.Add(byData);
            }
            lFrame.Add(0x81);
            lock (oLock)
            {
                NetworkStream cStream;
                if (dClients.TryGetValue(usClientID, out cStream))
                {
                    try
                    {
                        cStream.Write(lFrame.ToArray(), 0, lFrame.Count);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        private static void SendTransparent(ushort usClientID, ushort usTransmitterID, byte[] byData)
        {
            CCalviTroPacket cPacket = new CCalviTroPacket();
            cPacket.usTransmitterID = usTransmitterID;
            cPacket.byData = byData;
            cPacket.CompositePacket();
            Send(usClientID, cPacket.byPacket);
        }

        private static byte[] IDs(IEnumerable<ushort> eIDs)
        {
            List<byte> lData = new List<byte>();
            foreach (ushort usID in eIDs)
            {
                lData.Add((byte)(usID % 256));
                lData.Add((byte)(usID / 256));
            }
            return lData.ToArray();
        }

        /// <summary>
        /// Answers one packet from a client.
        /// </summary>
        private static void Handle(ushort usClientID, byte[] byPacket)
        {
            CCalviTroPacket cPacket = new CCalviTroPacket();
            cPacket.byPacket = byPacket;
            if (!cPacket.ExtractPacket())
            {
                Log("client " + usClientID + " sent a packet that does not extract: " + BitConverter.ToString(byPacket));
                return;
            }
            Log("client " + usClientID + " packet " + cPacket.usTransmitterID + ": " + BitConverter.ToString(byPacket));

            ushort usID = cPacket.usTransmitterID;
            if (usID >= 1024)
            {
                bool bFound;
                lock (oLock)
                {
                    bFound = dClients.ContainsKey(cPacket.usReceiverID);
                }
                if (bFound)
                {
                    Send(cPacket.usReceiverID, byPacket);
                }
                else
                {
                    cPacket.SwapTransmission();
                    cPacket.enResponseID = CCalviTroPacket.CalviTroResponse.ReceiverIDNotFound;
                    cPacket.CompositePacket();
                    Send(usClientID, cPacket.byPacket);
                }
            }
            else if (usID == 0)
            {
                Send(usClientID, byPacket);
            }
            else if (usID == 1023)
            {
                SendTransparent(usClientID, usID, IDs(new ushort[] { usClientID }));
            }
            else if (usID == 1022)
            {
                lock (oLock)
                {
                    SendTransparent(usClientID, usID, IDs(dClients.Keys));
                }
            }
            else if (usID == 1021)
            {
                SendTransparent(usClientID, usID, IDs(dDevices.Keys));
            }
            else if (usID == 1020)
            {
                SendTransparent(usClientID, usID, null);
            }
            else
            {
                CDevice cDevice;
                if (dDevices.TryGetValue(usID, out cDevice))
                {
                    byte[] byReply;
                    lock (oLock)
                    {
                        byReply = Command(cDevice, cPacket.byData ?? new byte[0]);
                    }
                    SendTransparent(usClientID, usID, byReply);
                }
            }
        }

        private static byte Bcd(int nValue)
        {
            return (byte)((nValue / 10) * 16 + (nValue % 10));
        }

        private static int FromBcd(byte byValue)
        {
            return (byValue >> 4) * 10 + (byValue & 0x0F);
        }

        /// <summary>
        /// What a device answers to a command: dev 02 code [parameters].
        /// </summary>
        private static byte[] Command(CDevice cDevice, byte[] byCommand)
        {
            int nLength = byCommand.Length;
            byte byCode = (nLength >= 3) && (byCommand[1] == 0x02) ? byCommand[2] : (byte)0;
            try
            {
                if ((byCode == 0x12) && (nLength == 3))
                {
                    return new byte[] { 0xAA };
                }
                if ((byCode == 0x17) && (nLength == 4) && ((byCommand[3] == 0x54) || (byCommand[3] == 0x46)))
                {
                    cDevice.bMonitoring = (byCommand[3] == 0x54);
                    return new byte[] { 0xAA };
                }
                if ((byCode == 0x0A) && (nLength == 6))
                {
                    DateTime dtDevice = cDevice.Now;
                    DateTime dtSet = dtDevice.Date + new TimeSpan(FromBcd(byCommand[5]), FromBcd(byCommand[4]), FromBcd(byCommand[3]));
                    cDevice.tsClockOffset = dtSet - DateTime.Now;
                    return new byte[] { 0xAA };
                }
                if ((byCode == 0x0B) && (nLength == 7))
                {
                    DateTime dtDevice = cDevice.Now;
                    DateTime dtSet = new DateTime(2000 + FromBcd(byCommand[6]), FromBcd(byCommand[5]), FromBcd(byCommand[4])) + dtDevice.TimeOfDay;
                    cDevice.tsClockOffset = dtSet - DateTime.Now;
                    return new byte[] { 0xAA };
                }
                if ((byCode == 0x1B) && (nLength == 4) && (byCommand[3] == 0x54))
                {
                    cDevice.lRecords.Clear();
                    return new byte[] { 0xAA };
                }
                if (((byCode == 0x0F) && (nLength == 4) && (byCommand[3] == 0xFD)) || ((byCode == 0x19) && (nLength == 10) && (byCommand[9] == 0xFD)))
                {
                    List<byte> lReply = new List<byte>();
                    foreach (byte[] byRecord in cDevice.lRecords)
                    {
                        int nDate = FromBcd(byRecord[9]) * 10000 + FromBcd(byRecord[8]) * 100 + FromBcd(byRecord[7]);
                        if ((byCode == 0x0F) || ((nDate >= byCommand[5] * 10000 + byCommand[4] * 100 + byCommand[3]) && (nDate <= byCommand[8] * 10000 + byCommand[7] * 100 + byCommand[6])))
                        {
                            lReply.AddRange(byRecord);
                        }
                    }
                    lReply.Add((lReply.Count > 0) ? (byte)0xAA : (byte)0xAC);
                    return lReply.ToArray();
                }
            }
            catch (ArgumentException)
            {
            }
            return new byte[] { 0xAB };
        }

        /// <summary>
        /// A card held to a device: "<device ID> <card, up to 8 digits> [<TT hex>]".
        /// </summary>
        private static void HoldCard(string sLine)
        {
            string[] sParts = sLine.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            ushort usDeviceID;
            ulong ulCard;
            byte byType = (byte)EntryType.ET_Normal;
            CDevice cDevice;
            if ((sParts.Length < 2) || (sParts.Length > 3) || !ushort.TryParse(sParts[0], out usDeviceID) || !dDevices.TryGetValue(usDeviceID, out cDevice)
                || (sParts[1].Length > 8) || !ulong.TryParse(sParts[1], NumberStyles.None, CultureInfo.InvariantCulture, out ulCard)
                || ((sParts.Length == 3) && !byte.TryParse(sParts[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byType)))
            {
                Log("not a card: \"" + sLine + "\" (expected: <device ID> <card, up to 8 digits> [<TT hex>])");
                return;
            }

            string sCard = sParts[1].PadLeft(8, '0');
            byte[] byRecord;
            lock (oLock)
            {
                DateTime dtDevice = cDevice.Now;
                byRecord = new byte[] { 0xE3, 0, 0, 0, 0, Bcd(dtDevice.Minute), Bcd(dtDevice.Hour), Bcd(dtDevice.Day), Bcd(dtDevice.Month), Bcd(dtDevice.Year % 100), byType, 0xE3 };
                for (int i = 0; i < 4; i++)
                {
                    byRecord[1 + i] = (byte)((sCard[2 * i] - '0') * 16 + (sCard[2 * i + 1] - '0'));
                }
                cDevice.lRecords.Add(byRecord);
            }
            Log("device " + usDeviceID + " card " + sCard + ": " + BitConverter.ToString(byRecord) + (cDevice.bMonitoring ? ", sent to every client" : ", stored"));
            if (cDevice.bMonitoring)
            {
                List<ushort> lClients;
                lock (oLock)
                {
                    lClients = new List<ushort>(dClients.Keys);
                }
                foreach (ushort usClientID in lClients)
                {
                    SendTransparent(usClientID, usDeviceID, byRecord);
                }
            }
        }
    }
}
