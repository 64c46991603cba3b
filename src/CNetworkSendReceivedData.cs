//------------------------------------------------------------------------------------------------------------------//
//  Namespaces																										//
//------------------------------------------------------------------------------------------------------------------//

namespace RalroVel
{
	//--------------------------------------------------------------------------------------------------------------------------//
	//  CNetworkSendReceivedData class																							//
    //--------------------------------------------------------------------------------------------------------------------------//
    public sealed class CNetworkSendReceivedData
    {
        //Sending and receiving frame for CTransparency class
        public byte[] byFrame;
        /// <summary>
        /// The connection's frame handler checks this flag but takes no action when it is set.
        /// </summary>
        public bool bFrameSend;
        /// <summary>
        /// When true, the connection's frame handler passes byFrame to its data-received handlers
        /// along with the server port and IP, so byFrame must hold the frame by then.
        /// </summary>
        public bool bFrameReceived;
        /// <summary>
        /// Tested on its own like the other flags, so it can be set together with them.
        /// </summary>
        public bool bFrameReceptionTimeout;

        /// <summary>
        /// CNetworkSendReceivedData class constructor
        /// </summary>
        public CNetworkSendReceivedData()
        {
            //Data frame
            byFrame = null;

            // All flags start false, so a new instance reports no event until one is set.
            bFrameSend = false;
            bFrameReceived = false;
            bFrameReceptionTimeout = false;
        }

    }
}
