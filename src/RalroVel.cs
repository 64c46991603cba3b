/*
 * Hosts a status panel and turns caller requests into CCalviTroPacket objects for a
 * CRequestConnection created in the constructor. Property setters keep the control's own fields
 * and that connection in step, and Running starts or releases it. Incoming bytes come back through
 * cRequestConnection_DataReceivedEvent, are decoded and raised as PacketReceivedEvent. Channel
 * state changes are recorded in enCurrentState, raised as ClientStateChangedEvent and shown in the
 * text boxes on the UI thread. SendPacket only writes to the network while enCurrentState is
 * Connected.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using System.Runtime.CompilerServices;
namespace RalroVel
{
    public class RalroVel : System.Windows.Forms.UserControl
    {
        private System.ComponentModel.IContainer components;

#region " UI Controls "
        private System.Windows.Forms.Label lblPortNumber;
        private System.Windows.Forms.Label lblIPAddress;
        private System.Windows.Forms.Label lblCurrentState;
        private System.Windows.Forms.GroupBox grpConnectionStatus;
        private System.Windows.Forms.TextBox txtCurrentStatus;
        private System.Windows.Forms.TextBox txtIPAddress;
        private System.Windows.Forms.TextBox txtPortNumber;

        protected override void Dispose(bool disposing)
        {
            if(disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblPortNumber = new System.Windows.Forms.Label();
            this.lblIPAddress = new System.Windows.Forms.Label();
            this.lblCurrentState = new System.Windows.Forms.Label();
            this.grpConnectionStatus = new System.Windows.Forms.GroupBox();
            this.txtCurrentStatus = new System.Windows.Forms.TextBox();
            this.txtIPAddress = new System.Windows.Forms.TextBox();
            this.txtPortNumber = new System.Windows.Forms.TextBox();
            this.grpConnectionStatus.SuspendLayout();
            this.SuspendLayout();
            
            this.lblPortNumber.AutoSize = true;
            this.lblPortNumber.Location = new System.Drawing.Point(6, 16);
            this.lblPortNumber.Name = "lblPortNumber";
            this.lblPortNumber.Size = new System.Drawing.Size(66, 13);
            this.lblPortNumber.TabIndex = 0;
            this.lblPortNumber.Text = "Port Number";

            this.lblIPAddress.AutoSize = true;
            this.lblIPAddress.Location = new System.Drawing.Point(151, 16);
            this.lblIPAddress.Name = "lblIPAddress";
            this.lblIPAddress.Size = new System.Drawing.Size(58, 13);
            this.lblIPAddress.TabIndex = 1;
            this.lblIPAddress.Text = "IP Address";

            this.lblCurrentState.AutoSize = true;
            this.lblCurrentState.Location = new System.Drawing.Point(6, 42);
            this.lblCurrentState.Name = "lblCurrentState";
            this.lblCurrentState.Size = new System.Drawing.Size(69, 13);
            this.lblCurrentState.TabIndex = 2;
            this.lblCurrentState.Text = "Current State";

            this.grpConnectionStatus.Controls.Add(this.txtCurrentStatus);
            this.grpConnectionStatus.Controls.Add(this.txtIPAddress);
            this.grpConnectionStatus.Controls.Add(this.txtPortNumber);
            this.grpConnectionStatus.Controls.Add(this.lblPortNumber);
            this.grpConnectionStatus.Controls.Add(this.lblCurrentState);
            this.grpConnectionStatus.Controls.Add(this.lblIPAddress);
            this.grpConnectionStatus.Location = new System.Drawing.Point(3, 3);
            this.grpConnectionStatus.Name = "grpConnectionStatus";
            this.grpConnectionStatus.Size = new System.Drawing.Size(342, 74);
            this.grpConnectionStatus.TabIndex = 3;
            this.grpConnectionStatus.TabStop = false;
            this.grpConnectionStatus.Text = "Connection Status";
            
            this.txtCurrentStatus.Location = new System.Drawing.Point(78, 39);
            this.txtCurrentStatus.Name = "txtCurrentStatus";
            this.txtCurrentStatus.ReadOnly = true;
            this.txtCurrentStatus.Size = new System.Drawing.Size(258, 20);
            this.txtCurrentStatus.TabIndex = 5;

            this.txtIPAddress.Location = new System.Drawing.Point(215, 13);
            this.txtIPAddress.Name = "txtIPAddress";
            this.txtIPAddress.ReadOnly = true;
            this.txtIPAddress.Size = new System.Drawing.Size(121, 20);
            this.txtIPAddress.TabIndex = 4;

            this.txtPortNumber.Location = new System.Drawing.Point(78, 13);
            this.txtPortNumber.Name = "txtPortNumber";
            this.txtPortNumber.ReadOnly = true;
            this.txtPortNumber.Size = new System.Drawing.Size(67, 20);
            this.txtPortNumber.TabIndex = 3;
            
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.grpConnectionStatus);
            this.Name = "RalroVel";
            this.Size = new System.Drawing.Size(348, 91);
            this.grpConnectionStatus.ResumeLayout(false);
            this.grpConnectionStatus.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion
#endregion
        /// <summary>
        /// Matches DisplayConnectionStatus so that method can re-post itself to the UI thread
        /// through BeginInvoke.
        /// </summary>
        private delegate void DisplayConnectionStatusCallback(ushort usPortNumber, String sIP, CommunicationCurrentState enNewState);
        /// <summary>
        /// These fields are volatile because the connection's callbacks may read or write them from
        /// threads other than the UI thread.
        /// </summary>
        private volatile string sServerIP;
        private volatile ushort usServerPort;
        private volatile bool bRunning;
        private volatile string sTag;
        /// <summary>
        /// Held in milliseconds, while the public ReconnectingTimeout property works in seconds.
        /// </summary>
        private volatile int nReconnectingTimeout;
        private volatile bool bResolveConnectionMigraine;

        private CRequestConnection cRequestConnection;
        /// <summary>
        /// Written only by cRequestConnection_ChannelStateChanged, and read by SendPacket to decide
        /// whether a packet may go out.
        /// </summary>
        private volatile CommunicationCurrentState enCurrentState;

        /// <summary>
        /// The defaults are set before the connection is built, because CRequestConnection takes
        /// them as constructor arguments.
        /// </summary>
        public RalroVel()
        {
            InitializeComponent();
            IPHostEntry IPHost;
            IPHost = Dns.GetHostEntry(Dns.GetHostName());
            
            // By default the server address is the first address of the local host, or an empty
            // string if the host has none.
            if (IPHost.AddressList.Length > 0)
            {
                sServerIP = IPHost.AddressList[0].ToString().Trim();
            }
            else
            {
                sServerIP = "";
            }
            
            usServerPort = 10000;
            bRunning = false;
            sTag = "";
            nReconnectingTimeout = 3000;
            bResolveConnectionMigraine = false;
            enCurrentState = CommunicationCurrentState.Unspecified;

            // Empty handlers are attached here so the private delegate fields already hold a
            // target before any packet or state change is raised on them.
            PacketReceivedEvent += new PacketTransceiverEventDelegate(this.RalroVel_PacketReceivedEvent);
            ClientStateChangedEvent += new ClientStateChangedEventDelegate(this.RalroVel_ClientStateChangedEvent);
            cRequestConnection = new CRequestConnection(sServerIP, usServerPort, sTag, nReconnectingTimeout, bResolveConnectionMigraine);
            // Both handlers must be attached before Running is first set to true, or early state
            // changes and data would be missed.
            cRequestConnection.ChannelStateChanged += new NetworkConnectionChannelStateChangedEventDelegate(cRequestConnection_ChannelStateChanged);
            cRequestConnection.DataReceivedEvent += new NetworkConnectionDataReceivedEventDelegate(cRequestConnection_DataReceivedEvent);
        }

        private void RalroVel_ClientStateChangedEvent(CommunicationCurrentState enNewState)
        {
        }

        private void RalroVel_PacketReceivedEvent(CCalviTroPacket cCalviTroPacket)
        {
        }

        /// <summary>
        /// When the window handle goes away the connection is released through the Running setter,
        /// so a hosting form does not have to stop it.
        /// </summary>
        protected override void OnHandleDestroyed(System.EventArgs e)
        {
            base.OnHandleDestroyed(e);
            Running = false;
            Application.DoEvents();
        }

        /// <summary>
        /// Each setter below updates the local field and then pushes the same value to
        /// cRequestConnection, so the two never disagree.
        /// </summary>
        public ushort ServerPort
        {
            get
            {
                return usServerPort;
            }
            set
            {
                usServerPort = value;
                cRequestConnection.ServerPort = usServerPort;
            }
        }

        /// <summary>
        /// Setting true calls NetworkConnectionRequest only on a false-to-true change. Setting
        /// false always calls NetworkConnectionRelease, even if the control was already stopped.
        /// </summary>
        public bool Running
        {
            get
            {
                return bRunning;
            }
            set
            {
                bool bPrevRunning;
                bPrevRunning = bRunning;
                bRunning = value;
                
                if (bRunning)
                {
                    if (!bPrevRunning)
                    {
                        cRequestConnection.NetworkConnectionRequest();
                    }
                }
                else
                {
                    cRequestConnection.NetworkConnectionRelease();
                }
            }
        }

        public string ServerIP
        {
            get
            {
                return sServerIP;
            }
            set
            {
                sServerIP = value;
                cRequestConnection.ServerIP = sServerIP;
            }
        }

        public string ClientTag
        {
            get
            {
                return sTag;
            }
            set
            {
                sTag = value;
                cRequestConnection.Tag = sTag;
            }
        }

        public CommunicationCurrentState CurrentState
        {
            get
            {
                return enCurrentState;
            }
        }

        /// <summary>
        /// Exposed in whole seconds. Setting 5 stores 5000 ms. Because the getter uses integer
        /// division, the default 3000 reads back as 3.
        /// </summary>
        public int ReconnectingTimeout
        {
            get
            {
                return (nReconnectingTimeout / 1000);
            }
            set
            {
                nReconnectingTimeout = value * 1000;
                cRequestConnection.ReconnectingTimeout = nReconnectingTimeout;
            }
        }
        public bool ResolveConnectionMigraine
        {
            get
            {
                return bResolveConnectionMigraine;
            }
            set
            {
                bResolveConnectionMigraine = value;
                cRequestConnection.ResolveConnectionMigraine = bResolveConnectionMigraine;
            }
        }

        /// <summary>
        /// Raising the event means calling this field directly; in this class it is called from
        /// SendPacket and from the data handler.
        /// </summary>
        private PacketTransceiverEventDelegate PacketTransceiver;
        public event PacketTransceiverEventDelegate PacketReceivedEvent
        {
            // The accessors take the instance lock twice, once through the Synchronized attribute
            // and again with lock(this). The lock is re-entrant, so changes to the subscriber list
            // are serialised either way.
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            add
            {
                lock (this)
                {
                    PacketTransceiver += value;
                }
            }
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            remove
            {
                lock (this)
                {
                    PacketTransceiver -= value;
                }
            }
        }

        private ClientStateChangedEventDelegate ClientStateChanged;
        public event ClientStateChangedEventDelegate ClientStateChangedEvent
        {
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            add
            {
                lock (this)
                {
                    ClientStateChanged += value;
                }
            }
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            remove
            {
                lock (this)
                {
                    ClientStateChanged -= value;
                }
            }
        }

        /// <summary>
        /// Each query method builds an otherwise empty packet that differs only in usTransmitterID,
        /// then sends it through SendPacket. A LoopTest packet uses 0.
        /// </summary>
        public void LoopTest()
        {
            CCalviTroPacket _CCalviTroPacket;
            _CCalviTroPacket = new CCalviTroPacket();
            _CCalviTroPacket.usTransmitterID = 0;
            SendPacket(_CCalviTroPacket);
            Application.DoEvents();
        }

        public void GetClientID()
        {
            CCalviTroPacket _CCalviTroPacket;
            _CCalviTroPacket = new CCalviTroPacket();
            _CCalviTroPacket.usTransmitterID = 1023;
            SendPacket(_CCalviTroPacket);
            Application.DoEvents();
        }

        public void GetClientIDList()
        {
            CCalviTroPacket _CCalviTroPacket;
            _CCalviTroPacket = new CCalviTroPacket();
            _CCalviTroPacket.usTransmitterID = 1022;
            SendPacket(_CCalviTroPacket);
            Application.DoEvents();
        }

        public void GetDeviceIDList()
        {
            CCalviTroPacket _CCalviTroPacket;
            _CCalviTroPacket = new CCalviTroPacket();
            _CCalviTroPacket.usTransmitterID = 1021;
            SendPacket(_CCalviTroPacket);
            Application.DoEvents();
        }
        public void GetCameraIDList()
        {
            CCalviTroPacket _CCalviTroPacket;
            _CCalviTroPacket = new CCalviTroPacket();
            _CCalviTroPacket.usTransmitterID = 1020;
            SendPacket(_CCalviTroPacket);
            Application.DoEvents();
        }

        /// <summary>
        /// The caller's packet is passed on unchanged, so the caller must fill it in before
        /// SendPacket calls CompositePacket on it.
        /// </summary>
        public void SendCommand(CCalviTroPacket _CCalviTroPacket)
        {
            SendPacket(_CCalviTroPacket);
            Application.DoEvents();
        }

        /// <summary>
        /// Every block of received bytes produces exactly one PacketReceivedEvent. A packet that
        /// fails ExtractPacket is still raised, with enResponseID set to PacketExtractionError, so
        /// subscribers must check that field.
        /// </summary>
        private void cRequestConnection_DataReceivedEvent(ushort usPortNumber, string sIP, byte[] byData)
        {
            CCalviTroPacket _CCalviTroPacket;
            _CCalviTroPacket = new CCalviTroPacket();
            _CCalviTroPacket.byPacket = byData;
            if(_CCalviTroPacket.ExtractPacket())
            {
                PacketTransceiver(_CCalviTroPacket);
            }
            else
            {
                _CCalviTroPacket.enResponseID = CCalviTroPacket.CalviTroResponse.PacketExtractionError;
                PacketTransceiver(_CCalviTroPacket);
            }
            Application.DoEvents();
        }

        /// <summary>
        /// CompositePacket must succeed before anything is sent. A packet that fails it goes back
        /// to subscribers marked PacketCompositeError, and the connection is not touched.
        /// </summary>
        private void SendPacket(CCalviTroPacket _CCalviTroPacket)
        {
            if (_CCalviTroPacket.CompositePacket())
            {
                if (enCurrentState == CommunicationCurrentState.Connected)
                {
                    cRequestConnection.NetworkConnectionSendData(_CCalviTroPacket.byPacket);
                }
                else
                {
                    // While not connected, the packet is not sent. Instead its usTransmitterID is
                    // overwritten with 1 and it is handed straight back to PacketReceivedEvent
                    // subscribers.
                    _CCalviTroPacket.usTransmitterID = 1;
                    PacketTransceiver(_CCalviTroPacket);
                }
            }
            else
            {
                _CCalviTroPacket.enResponseID = CCalviTroPacket.CalviTroResponse.PacketCompositeError;
                PacketTransceiver(_CCalviTroPacket);
            }
            Application.DoEvents();
        }

        /// <summary>
        /// This handler may run on a network thread, so only DisplayConnectionStatus touches the
        /// controls.
        /// </summary>
        private void cRequestConnection_ChannelStateChanged(ushort usPortNumber, string sIP, CommunicationCurrentState enNewState)
        {
            // The state is stored before subscribers are told, so code that calls SendPacket or
            // reads CurrentState from inside a ClientStateChanged handler already sees the new
            // state.
            enCurrentState = enNewState;
            ClientStateChanged(enCurrentState);
            Application.DoEvents();
            DisplayConnectionStatus(usPortNumber, sIP, enNewState);
            Application.DoEvents();
        }

        /// <summary>
        /// Safe to call from any thread. Off the UI thread it re-posts itself with BeginInvoke and
        /// returns without waiting for the controls to update.
        /// </summary>
        private void DisplayConnectionStatus(ushort usPortNumber, string sIP, CommunicationCurrentState enNewState)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    DisplayConnectionStatusCallback MyDisplayCallback = new DisplayConnectionStatusCallback(this.DisplayConnectionStatus);
                    // The arguments are boxed in the order the callback delegate declares them.
                    this.BeginInvoke(MyDisplayCallback, new object[] { usPortNumber, sIP, enNewState });
                    Application.DoEvents();
                }
                else
                {
                    // This runs on the UI thread. It shows the port, address and state name
                    // exactly as reported by the channel event, trimmed of surrounding spaces.
                    txtPortNumber.Text = usPortNumber.ToString().Trim();
                    txtIPAddress.Text = sIP.Trim();
                    txtCurrentStatus.Text = enNewState.ToString().Trim();
                    Application.DoEvents();
                }
            }
            catch
            {
            }
        }
    }
}
