/*
 * Example: a form that hosts the RalroVel control above a log. Once connected it asks the server its
 * five queries, then sends a PX-series device ConnectionTest, SetDate, SetTime, SetMonitoring(true)
 * and a dump, one command after the reply of the one before, and saves the dump to dump-<device>.txt.
 * Usage: mono Example.exe [server IP (127.0.0.1)] [port (10000)] [device ID (1)]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using RalroVel;

namespace Example
{
    public sealed class ExampleForm : Form
    {
        private RalroVel.RalroVel cRalroVel = new RalroVel.RalroVel();
        private TextBox txtLog = new TextBox();
        private CCalviTroSupport cCalviTroSupport = new CCalviTroSupport();
        private Queue<byte[]> qCommands = new Queue<byte[]>();
        private ushort usDeviceID;
        private volatile bool bClosed;

        public ExampleForm(string sServerIP, ushort usServerPort, ushort usDeviceIDValue)
        {
            usDeviceID = usDeviceIDValue;
            Text = "RalroVel example";
            Width = 640;
            Height = 480;
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.Dock = DockStyle.Fill;
            cRalroVel.Dock = DockStyle.Top;
            Controls.Add(txtLog);
            Controls.Add(cRalroVel);

            cRalroVel.ClientStateChangedEvent += new ClientStateChangedEventDelegate(RalroVel_ClientStateChangedEvent);
            cRalroVel.PacketReceivedEvent += new PacketTransceiverEventDelegate(RalroVel_PacketReceivedEvent);
            cCalviTroSupport.DisplayResponseMessageEvent += new DisplayResponseMessageDelegate(CalviTroSupport_DisplayResponseMessageEvent);

            cRalroVel.ServerIP = sServerIP;
            cRalroVel.ServerPort = usServerPort;
            cRalroVel.ClientTag = "Example";
            Shown += delegate { cRalroVel.Running = true; };
        }

        /// <summary>
        /// Writes a line to standard output and to the log box, on the UI thread.
        /// </summary>
        private void Log(string sLine)
        {
            if (bClosed)
            {
                // The window is going: the states of the release reach standard output only
                Console.WriteLine(sLine);
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(Log), sLine);
                return;
            }
            Console.WriteLine(sLine);
            txtLog.AppendText(sLine + Environment.NewLine);
        }

        private void RalroVel_ClientStateChangedEvent(CommunicationCurrentState enNewState)
        {
            Log("state " + enNewState);
            if (bClosed && (enNewState == CommunicationCurrentState.Disconnected))
            {
                // The window is closed and the control has released the connection. Under Mono the
                // Application.DoEvents calls of that release can take the quit message from Run, so end here.
                Environment.Exit(0);
            }
            if (enNewState == CommunicationCurrentState.Connected)
            {
                BeginInvoke(new MethodInvoker(StartSequence));
            }
        }

        private void StartSequence()
        {
            cRalroVel.LoopTest();
            cRalroVel.GetClientID();
            cRalroVel.GetClientIDList();
            cRalroVel.GetDeviceIDList();
            cRalroVel.GetCameraIDList();

            DateTime dtNow = DateTime.Now;
            qCommands.Clear();
            qCommands.Enqueue(cCalviTroSupport.ConnectionTest());
            qCommands.Enqueue(cCalviTroSupport.SetDate((byte)(dtNow.Year % 100), (byte)dtNow.Month, (byte)dtNow.Day, (byte)dtNow.DayOfWeek));
            qCommands.Enqueue(cCalviTroSupport.SetTime((byte)dtNow.Hour, (byte)dtNow.Minute, (byte)dtNow.Second));
            qCommands.Enqueue(cCalviTroSupport.SetMonitoring(true));
            qCommands.Enqueue(null);
            SendNextCommand();
        }

        /// <summary>
        /// Sends the next device command; null in the queue stands for a dump.
        /// </summary>
        private void SendNextCommand()
        {
            if (qCommands.Count == 0)
            {
                return;
            }
            byte[] byCommand = qCommands.Dequeue();
            if (byCommand == null)
            {
                cCalviTroSupport.EnterDumpingMode();
                byCommand = cCalviTroSupport.Dump();
            }
            CCalviTroPacket cPacket = new CCalviTroPacket();
            cPacket.usTransmitterID = usDeviceID;
            cPacket.byData = byCommand;
            Log("command to " + usDeviceID + ": " + BitConverter.ToString(byCommand));
            cRalroVel.SendCommand(cPacket);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            bClosed = true;
            base.OnFormClosed(e);
        }

        private void RalroVel_PacketReceivedEvent(CCalviTroPacket cPacket)
        {
            if (!bClosed)
            {
                BeginInvoke(new PacketTransceiverEventDelegate(ShowPacket), cPacket);
            }
        }

        private void ShowPacket(CCalviTroPacket cPacket)
        {
            Log("packet from " + cPacket.usTransmitterID + ", " + cPacket.enResponseID + ": " + ((cPacket.byData == null) ? "" : BitConverter.ToString(cPacket.byData)));
            if ((cPacket.usTransmitterID == usDeviceID) && (cPacket.byData != null))
            {
                cCalviTroSupport.CalviTroPacketReceived(cPacket);
            }
        }

        private void CalviTroSupport_DisplayResponseMessageEvent(CDisplayResponseMessage cMessage)
        {
            if (cMessage.bAddParameters1)
            {
                Log("device " + cMessage.usTransmitterID + " row: " + string.Join(", ", (string[])cMessage.oParameters1));
            }
            if (cMessage.bShowMessage)
            {
                Log("device " + cMessage.usTransmitterID + ": " + cMessage.sMessage);
                if (cMessage.bSaveDataToFile)
                {
                    string sFile = "dump-" + cMessage.usTransmitterID + ".txt";
                    File.WriteAllText(sFile, cMessage.sbData.ToString());
                    Log("saved " + sFile);
                }
                SendNextCommand();
            }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            string sServerIP = (args.Length > 0) ? args[0] : "127.0.0.1";
            ushort usServerPort = (args.Length > 1) ? ushort.Parse(args[1]) : (ushort)10000;
            ushort usDeviceID = (args.Length > 2) ? ushort.Parse(args[2]) : (ushort)1;
            Application.Run(new ExampleForm(sServerIP, usServerPort, usDeviceID));
        }
    }
}
