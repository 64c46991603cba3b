using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Windows.Forms;

//------------------------------------------------------------------------------------------------------------------//
//  Namespaces																										//
//------------------------------------------------------------------------------------------------------------------//

namespace RalroVel
{

	//--------------------------------------------------------------------------------------------------------------------------//
	//  CRequestConnection class																								//
	//--------------------------------------------------------------------------------------------------------------------------//

	public class CRequestConnection

	{
        private string sServerIP;                                                   // IP address value
        public string ServerIP
        {
            get { return sServerIP; }
            set { sServerIP = value; }
        }

        private ushort usServerPort;                                                // Port number value
        public ushort ServerPort
        {
            get { return usServerPort; }
            set { usServerPort = value; }
        }

        private string sTag;                                                        // Tag value
        public string Tag
        {
            get { return sTag; }
            set { sTag = value; }
        }

        private int nReconnectingTimeout;                                           // Reconnecting timeout in milliseconds
        public int ReconnectingTimeout
        {
            get { return nReconnectingTimeout; }
            set { nReconnectingTimeout = value; }
        }

        private bool bResolveConnectionMigraine;                                    // Flag that turns on retrying the first receive after connection
        public bool ResolveConnectionMigraine
        {
            get { return bResolveConnectionMigraine; }
            set { bResolveConnectionMigraine = value; }
        }

		public volatile bool bExiting;												// Flag that force to exit

		private volatile CommunicationCurrentState enCurrentState;					// Current network channel state holder

		private volatile Socket cSendSocket;										// Handle for secondary socket

		private NetworkConnectionDataReceivedEventDelegate	dataReceivedHandler;			// Data received event delegate
		private NetworkConnectionChannelStateChangedEventDelegate	channelStateChangedHandler;	// Network state change event delegate

		private CTransparency								cTransparency;			// Network packatize/depacketize class

		private NetworkTransceiverStreamDelegate			receiveTransparencyHandler;	// Data received(or send) from(to)

        /// <summary>
		/// This method queue the data received event for connection X
		/// </summary>
		public event NetworkConnectionDataReceivedEventDelegate DataReceivedEvent
		{
			add
			{
				dataReceivedHandler += value;
			}
			remove
			{
				dataReceivedHandler -= value;
			}
		}

		/// <summary>
		/// This method queue the network state change event for connection X
		/// </summary>
		public event NetworkConnectionChannelStateChangedEventDelegate ChannelStateChanged
		{
			add
			{
				channelStateChangedHandler += value;
			}
			remove
			{
				channelStateChangedHandler -= value;
			}
		}

        /// <summary>
		/// This method queue the transparency(pakatizer) event for embedded code application 
		/// </summary>
		private event NetworkTransceiverStreamDelegate ReceiveTransparencyDG
		{
			add
			{
				receiveTransparencyHandler += value;
			}
			remove
			{
				receiveTransparencyHandler -= value;
			}
		}

		/// <summary>
		/// This method manage the initial condition of the secondary network connection
		/// </summary>
		public CRequestConnection(string sServerIPValue, ushort usServerPortValue, string sTagValue, int nReconnectingTimeoutValue, bool bResolveConnectionMigraineValue)
		{
            sServerIP                           = sServerIPValue;
            usServerPort                        = usServerPortValue;
            sTag                                = sTagValue;
            nReconnectingTimeout                = nReconnectingTimeoutValue;
            bResolveConnectionMigraine          = bResolveConnectionMigraineValue;
            bExiting                            = false;
            enCurrentState						= CommunicationCurrentState.Unspecified;
			cSendSocket							= null;
            channelStateChangedHandler += new NetworkConnectionChannelStateChangedEventDelegate(CNetworkConnection_ChannelStateChanged);
            dataReceivedHandler += new NetworkConnectionDataReceivedEventDelegate(CNetworkConnection_DataReceivedEvent);
            receiveTransparencyHandler += new NetworkTransceiverStreamDelegate(CNetworkConnection_ReceiveTransparencyDG);
            cTransparency                       = new CTransparency(receiveTransparencyHandler);
            cTransparency.FrameTransceiverEvent += new NetworkFrameTransceiverEventDelegate(_CTransparency_FrameTransceiverEvent);
		}

		/// <summary>
		/// This is the connection request call belonging to network connection X
		/// </summary>
		public void NetworkConnectionRequest()
		{
			//Remove all possible data from packatizer in order to start a new connection
			cTransparency.StartTransmitingFrame();
			cTransparency.StartReceivingFrame();

			bExiting = false;

			//Connection to the server will be performed on a paralell thread
			Thread reqConnection = new Thread(new ThreadStart(this.ConnectionRequest));
			reqConnection.Start();
		}

		/// <summary>
		/// This is the connection release call belonging to network connection X
		/// </summary>
		public void NetworkConnectionRelease()
		{
			//Stop data transmitting and receiving
			cTransparency.StopTransmitingFrame();
			cTransparency.StopReceivingFrame();

			bExiting = true;

			//Disconnection from the server will be performed on a paralell thread
			Thread reqDisconnecting = new Thread(new ThreadStart(this.DisconnectionRequest));
			reqDisconnecting.Start();
		}

		/// <summary>
		/// This method send data to correct network connection X
		/// </summary>
		/// <param name="byData">data to send</param>
		public void NetworkConnectionSendData(byte[] byData)
		{
			//Send the frame
			cTransparency.SendFrame(byData);
		    
			Application.DoEvents();
		}
        #region "Receiving data functions"

        #region "Data receiving event"
        /// <summary>
        /// This is event for receiving data over network
        /// </summary>
        /// <param name="usPortNumber">the network number belongs to the data</param>
        /// <param name="sIP">the network address belongs to the data</param>
        /// <param name="byData">data</param>
        private void CNetworkConnection_DataReceivedEvent(UInt16 usPortNumber, string sIP, byte[] byData)
        {

        }
        #endregion
        
        #region "Connection state change event"
        /// <summary>
        /// This is event for network connection state
        /// </summary>
        /// <param name="usPortNumber">the network number belongs to the data</param>
        /// <param name="sIP">the network address belongs to the data</param>
        /// <param name="enNewState">new network state</param>
        private void CNetworkConnection_ChannelStateChanged(UInt16 usPortNumber, string sIP, CommunicationCurrentState enNewState)
        {
            
        }
        #endregion

        #region "Transparency Event for transparency"
        /// <summary>
        /// This is event for receiving transparency data
        /// </summary>
        /// <param name="byData">data</param>
        private void CNetworkConnection_ReceiveTransparencyDG(byte byData)
        {
            byte[] buffer = { byData };

            Send(buffer);

            Application.DoEvents();
        }
        #endregion
        #endregion
        /// <summary>
        /// This is event for received frame from pakatizer class
        /// </summary>
        /// <param name="cNetworkSendReceivedData">Received data structure</param>
        private void _CTransparency_FrameTransceiverEvent(CNetworkSendReceivedData cNetworkSendReceivedData)
        {
            switch (cNetworkSendReceivedData.bFrameSend)
            {
                case true:
                    break;
            }

            switch (cNetworkSendReceivedData.bFrameReceived)
            {
                case true:
                    dataReceivedHandler(usServerPort, sServerIP, cNetworkSendReceivedData.byFrame);
 
                    Application.DoEvents();
                    break;
            }

            switch (cNetworkSendReceivedData.bFrameReceptionTimeout)
            {
                case true:
                    break;
            }
        }
        #region "Connection and disconnection functions"

        #region "Data functions"
        /// <summary>
		/// This method send data to server(sync on transparency)
		/// </summary>
		private void Send(byte[] byData)
        {
			try
			{
				//begin sending the data to remote device
                cSendSocket.BeginSend(byData, 0, byData.Length, 0, new AsyncCallback(SendCallback), cSendSocket);
			}
			catch (NullReferenceException) { }
		}
        #endregion

        #region "Connection and disconnection thread functions"

        #region "Connect thread"
        /// <summary>
		/// This method connect thread
		/// </summary>
		private void ConnectionRequest()
		{
			try
			{
				if (bExiting == true)
					return;
                
				enCurrentState = CommunicationCurrentState.Connecting;
				CurrentStateChanged();

				//Create the TCP/IP socket
				cSendSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

				//Connect to the remote device

				//Create the IP address, port
				string[] arr = sServerIP.Split('.');
				if (arr.Length == 4)
				{
                    sServerIP = (byte.Parse(arr[0])).ToString() + "." + (byte.Parse(arr[1])).ToString() + "." + (byte.Parse(arr[2])).ToString() + "." + (byte.Parse(arr[3])).ToString();
                    IPAddress aIPAdd = IPAddress.Parse(sServerIP);
                    //Create the server endpoint
                    IPEndPoint remoteEndPoint = new IPEndPoint(aIPAdd, usServerPort);

                    IPHostEntry ipHost = Dns.GetHostEntry(Dns.GetHostName());
                    //Create the client endpoint
                    IPEndPoint localEndPoint = new IPEndPoint(ipHost.AddressList[0], 43789);

                    //Connect to remote device
			        cSendSocket.BeginConnect(remoteEndPoint, new AsyncCallback(ConnectCallback), cSendSocket);
				}
				else
					throw new Exception();
			}
			catch (Exception)
			{
				//Close client socket port
				if (cSendSocket != null)
				{
					cSendSocket.Close();
					cSendSocket = null;
				}

				//The network state
                enCurrentState = CommunicationCurrentState.Failed;
				CurrentStateChanged();

				//Sleep for a while and try to reconnect
				Thread.Sleep(nReconnectingTimeout);
				Thread reqConnection = new Thread(new ThreadStart(this.ConnectionRequest));
				reqConnection.Start();
			}
		}
		#endregion

		#region "Disconnection thread"
		/// <summary>
		/// This method disconnect thread
		/// </summary>
		private void DisconnectionRequest()
		{
			//Terminate the session with the remote device
			try
			{
				//The state changed to disconnecting
                enCurrentState = CommunicationCurrentState.Disconnecting;
				CurrentStateChanged();

                cSendSocket.Shutdown(SocketShutdown.Both);
                
				//Disconnect from server
				cSendSocket.BeginDisconnect(true, new AsyncCallback(DisconnectCallback), cSendSocket);
			}
			catch (NullReferenceException)
			{
                enCurrentState = CommunicationCurrentState.Disconnected;
				CurrentStateChanged();
			}
            catch (ObjectDisposedException)
            {
                enCurrentState = CommunicationCurrentState.Disconnected;
                CurrentStateChanged();
            }
            catch (SocketException)
            {
                enCurrentState = CommunicationCurrentState.Disconnected;
                CurrentStateChanged();
            }
        }
		#endregion
		#endregion
        #endregion
        /// <summary>
		/// Change the current state member, create the queued event
		/// </summary>
		private void CurrentStateChanged()
		{
		    channelStateChangedHandler(usServerPort, sServerIP, enCurrentState);
 
			Application.DoEvents();
		}
        #region "Asynchronous communication functions"

        #region "Connect, Send, Disconnect and Read callback functions"

        #region "Connect callback"
        /// <summary>
		/// This method called from asynchronous connection process
		/// </summary>
		private void ConnectCallback(IAsyncResult _IAsyncResult)
		{
			try
			{
				//Get client socket
				Socket acpSocket = (Socket)_IAsyncResult.AsyncState;
				//Complete connection to remote device
				acpSocket.EndConnect(_IAsyncResult);  

                StateObject state = new StateObject();
                state.WorkSocket = acpSocket;
                
                if (bResolveConnectionMigraine)
                {
                    bool bResult = false;                    
                    
                    do
                    {
                        try
                        {
                            acpSocket.BeginReceive(state.byBuffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(ReadCallback), state);
                            Application.DoEvents();

                            bResult = true;
                        }
                        catch (SocketException _SocketException)
                        {
                            if (_SocketException.SocketErrorCode == SocketError.NotConnected)
                                Application.DoEvents();
                            else
                                throw new SocketException();
                        }
                        finally
                        {
                            Application.DoEvents();
                        }

                        if (bResult)
                            break;
                    } while (bExiting != true);
                }
                else
                {
                    acpSocket.BeginReceive(state.byBuffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(ReadCallback), state);
                    Application.DoEvents();
                }

				byte[] getData = Encoding.Unicode.GetBytes(sTag);
				byte[] sendData = new byte[getData.Length + 4];
				getData.CopyTo(sendData, 2);

				//Tag the connection
				sendData[0] = 255;
				sendData[1] = 255;
				sendData[sendData.Length - 1] = 255;
				sendData[sendData.Length - 2] = 255;

				cSendSocket.Send(sendData);
				
				Application.DoEvents();

				//Connected once the tag is out, so that no packet goes before it
				enCurrentState = CommunicationCurrentState.Connected;
				CurrentStateChanged();
			}
			catch (SocketException)
			{
				//Close client socket port
				if (cSendSocket != null)
				{
					cSendSocket.Close();
					cSendSocket = null;
				}

				//The network state
				enCurrentState = CommunicationCurrentState.Failed;
				CurrentStateChanged();

				//Sleep for a while and try to reconnect
				Thread.Sleep(nReconnectingTimeout);
				Thread reqConnection = new Thread(new ThreadStart(this.ConnectionRequest));
				reqConnection.Start();
			}
			catch (Exception e)
            {
                e.ToString();
            }
		}
		#endregion
		
		#region "Send callback"
		/// <summary>
		/// This method called from asynchronous send process
		/// </summary>
		private void SendCallback(IAsyncResult _IAsyncResult)
		{
			if (bExiting == true)
				return;

			//Network state
            try
			{
				//Get client socket
				Socket acpSocket = (Socket)_IAsyncResult.AsyncState;
				//Complete send to remote device
				acpSocket.EndSend(_IAsyncResult);
			}
			catch
			{
				enCurrentState = CommunicationCurrentState.Disconnected;
				CurrentStateChanged();
			}
		}
		#endregion

		#region "Read callback"
		/// <summary>
		/// This method called from asynchronous read process
		/// </summary>
		private void ReadCallback(IAsyncResult _IAsyncResult)
		{
			if (bExiting == true)
				return;

			try
			{
				//Retrieve the state object and the handler socket from the asynchronous state object.
				StateObject state = (StateObject)_IAsyncResult.AsyncState;
				//Read data from the remote device.
                SocketError socketError = SocketError.AccessDenied;
                int iRead = state.WorkSocket.EndReceive(_IAsyncResult, out socketError);

				switch (socketError)
				{
                    case SocketError.Success:
				        //There  might be more data, so store the data received so far.  
				        if (iRead > 0)
				        {
                            byte[] readData = new byte[iRead];
                            Array.Copy(state.byBuffer, readData, iRead);

				    		cTransparency.ReceiveTransparency(readData);
							
							Application.DoEvents();
							
							state.WorkSocket.BeginReceive(state.byBuffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(ReadCallback), state);
				        }
				        else
				        {
							//Close client socket port
							if (cSendSocket != null)
							{
								cSendSocket.Close();
								cSendSocket = null;
							}

							//The network state
							enCurrentState = CommunicationCurrentState.Failed;
							CurrentStateChanged();

							//Sleep for a while and try to reconnect
							Thread.Sleep(nReconnectingTimeout);
							Thread reqConnection = new Thread(new ThreadStart(this.ConnectionRequest));
							reqConnection.Start();
				        }

                        break;

                    default:
				    	//Close client socket port
						if (cSendSocket != null)
						{
							cSendSocket.Close();
							cSendSocket = null;
						}

						//The network state
						enCurrentState = CommunicationCurrentState.Failed;
						CurrentStateChanged();

						//Sleep for a while and try to reconnect
						Thread.Sleep(nReconnectingTimeout);
						Thread reqReconnection = new Thread(new ThreadStart(this.ConnectionRequest));
						reqReconnection.Start();
				        
				        break;
                }
			}
			catch
			{
				enCurrentState = CommunicationCurrentState.Disconnected;
				CurrentStateChanged();
			}
		}
		#endregion

		#region "Disconnect callback"
		/// <summary>
		/// This method called from asynchronous disconnect process
		/// </summary>
		private void DisconnectCallback(IAsyncResult _IAsyncResult)
		{
			try
			{
				//Get client socket
				Socket acpSocket = (Socket)_IAsyncResult.AsyncState;
				acpSocket.EndDisconnect(_IAsyncResult);
				//Close client socket port
				if (cSendSocket != null)
				{
					cSendSocket.Close();
					cSendSocket = null;
				}

				//The state changed to disconnected
				enCurrentState = CommunicationCurrentState.Disconnected;
				CurrentStateChanged();
			}
			catch (SocketException)
			{
				//Close client socket port
				if (cSendSocket != null)
				{
					cSendSocket.Close();
					cSendSocket = null;
				}

				//The state changed to disconnected
				enCurrentState = CommunicationCurrentState.Disconnected;
				CurrentStateChanged();
			}
			catch (Exception e)
			{
				e.ToString();
			}
		}
		#endregion
		#endregion
		#endregion
	}
}
