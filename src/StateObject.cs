using System;



using System.Net.Sockets;



namespace RalroVel
{
    // State object for reading client data asynchronously
    public sealed class StateObject
    {
        // Size of receive buffer.
        public const int BufferSize = 1024;
        // Server socket.
        public volatile Socket WorkSocket = null;
        // Receive buffer.
        public volatile Byte[] byBuffer = new Byte[BufferSize];
    }
}
