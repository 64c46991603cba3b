/*
 * Frames outgoing byte arrays and unframes incoming bytes, each on its own worker thread.
 * SendFrame and ReceiveTransparency put data in a queue and set an auto-reset event. A
 * CSendReceiveJobClass thread, started by StartTransmitingFrame or StartReceivingFrame, waits on
 * that event, reads the queue and reports through SendReceiveCompleteDG back to this class. This
 * class turns each report into a CNetworkSendReceivedData and raises FrameTransceiverEvent. On the
 * wire a frame is 0x7e, then the payload with each 0x7e, 0x81 and 0x00 preceded by 0x00, then
 * 0x81. The Stop methods set the exit event that the matching thread waits on.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Net.Sockets;

namespace RalroVel
{
    /// <summary>
    /// The send side and the receive side each own a queue and a CSyncEvents pair, so the two
    /// threads never wait on the same handle or read the same queue.
    /// </summary>
    public class CTransparency
    {
        /// <summary>
        /// Signature of the job's completion callback. The job calls it on its own worker thread,
        /// once per sent frame, once per received frame and once per reception timeout.
        /// </summary>
        public delegate void SendReceiveCompleteDelegate(CSendReceiveResponseClass cSendReceiveResponseClass);

        /// <summary>
        /// Byte sink from the caller, passed to each send job. The send thread calls it once for
        /// every byte on the wire, markers and escapes included.
        /// </summary>
        private NetworkTransceiverStreamDelegate SendTransparencyDG; 
        /// <summary>
        /// Filled by ReceiveTransparency and read by the receive thread; every receive job is given
        /// this same instance.
        /// </summary>
        private volatile CQUEUE qReceivedData;
        /// <summary>
        /// Filled by SendFrame and read by the send thread; every send job is given this same
        /// instance.
        /// </summary>
        private volatile CQUEUE qTrasmittedData;
        /// <summary>
        /// Data-available and exit events for the send thread. The job constructor resets both
        /// before its thread starts, so a Set made earlier is dropped.
        /// </summary>
        private CSyncEvents syncEventsSend;
        /// <summary>
        /// Same pair for the receive thread, kept apart from the send pair so a stop on one side
        /// cannot end the other.
        /// </summary>
        private CSyncEvents syncEventsReceive;

        /// <summary>
        /// InitialTransparency runs first because the Start, Send and Receive methods all use the
        /// queues and events it creates. Subscribing the empty handler below means
        /// FrameTransceiverEvent has a subscriber from construction on, so the completion handlers
        /// can raise it without a null check.
        /// </summary>
        public CTransparency(NetworkTransceiverStreamDelegate SendTransparencyDGValue) 
        {
            InitialTransparency();                      // Transparency class constructor initialization
            SendTransparencyDG = SendTransparencyDGValue;       // Save messages transmit delegate from other module
            //Register transparency frame transceiver events
            FrameTransceiverEvent += new NetworkFrameTransceiverEventDelegate(CTransparency_FrameTransceiverEvent); // Transparency send frame event
        }


        private void CTransparency_FrameTransceiverEvent(CNetworkSendReceivedData cNetworkSendReceivedData) 
        {
        }

        private void InitialTransparency()
        {
            qReceivedData = new CQUEUE();
            qTrasmittedData = new CQUEUE();
            syncEventsSend = new CSyncEvents();
            syncEventsReceive = new CSyncEvents();
        }

        /// <summary>
        /// Raised on the worker threads, not on the UI thread, after every sent frame, received
        /// frame and reception timeout. As Windows Forms requires, a handler that touches a form
        /// has to marshal the call to that form's thread.
        /// </summary>
        public event NetworkFrameTransceiverEventDelegate FrameTransceiverEvent;    // Transceiver frame event for reception/transmission complete event

        /// <summary>
        /// Only queues the bytes. Framing and escaping happen later on the send thread, so nothing
        /// goes out unless StartTransmitingFrame has been called.
        /// </summary>
        public void SendFrame(byte[] byData) 
        {
            qTrasmittedData.Data = byData;          // Add data to queue
            // The event is auto-reset, so several SendFrame calls before the thread wakes leave a
            // single signal. The thread still sends them all, because it keeps checking the queue
            // count before it waits again.
            syncEventsSend.DataAvailableEvent.Set();   // Signal data is available to transmit fo send thread
        }

        /// <summary>
        /// Each call builds a new job and thread over the same events and queue. Data queued before
        /// the call is still sent, even though the job constructor clears the data event, because
        /// the loop checks the queue count before it waits.
        /// </summary>
        public void StartTransmitingFrame() 
        {
            //Transmiting class
            CSendReceiveJobClass jc = new CSendReceiveJobClass (syncEventsSend, SendTransparencyDG, qTrasmittedData);
            // The callback runs on the new thread, not on the caller's.
            jc.SendReceiveCompleteDG += new SendReceiveCompleteDelegate (Sendjc_SendReceiveCompleteDG);
            // A new Thread is a foreground thread by default, so it keeps the process alive until
            // StopTransmitingFrame ends its loop.
            Thread ng = new Thread(new ThreadStart(jc.Send));
            ng.Start(); // Start send loop
        }

        public void StopTransmitingFrame() 
        {
            // The send thread only looks at events when its queue is empty, so frames still queued
            // are sent before it sees this signal and exits.
            syncEventsSend.ExitThreadEvent.Set(); // Stop send loop
        }

        /// <summary>
        /// Runs on the send thread. Send always sets bSendComplete, so every report reaches
        /// subscribers with bFrameSend set.
        /// </summary>
        private void Sendjc_SendReceiveCompleteDG(CSendReceiveResponseClass cSendReceiveResponseClass)
        {
            // Notify other objects with event
            CNetworkSendReceivedData cNetworkSendReceivedData = new CNetworkSendReceivedData();
            if (cSendReceiveResponseClass.bSendComplete == true) {
                cNetworkSendReceivedData.bFrameSend = true;
            }
            FrameTransceiverEvent(cNetworkSendReceivedData);
            Application.DoEvents();
        }

        /// <summary>
        /// Takes any chunk of the incoming stream. A chunk may hold part of a frame, one frame or
        /// several, because the receive thread keeps its parsing state across chunks.
        /// </summary>
        public void ReceiveTransparency(byte[] byData) 
        {
            qReceivedData.Data = byData;                        // Add data to queue
            syncEventsReceive.DataAvailableEvent.Set();          // Signal data is available to parse for receive thread
        }

        /// <summary>
        /// The job gets a null byte sink because Receive never transmits. The parser state lives in
        /// locals of Receive, so a new thread starts with an empty buffer and waits for 0x7e again.
        /// </summary>
        public void StartReceivingFrame() 
        {
            CSendReceiveJobClass jc = new CSendReceiveJobClass (syncEventsReceive, null, qReceivedData);
            jc.SendReceiveCompleteDG += new SendReceiveCompleteDelegate (Receivejc_SendReceiveCompleteDG);
            Thread ng = new Thread(new ThreadStart(jc.Receive));
            ng.Start(); // Start reception loop
        }

        public void StopReceivingFrame() 
        {
            // The receive thread checks events only when its queue is empty, so chunks already
            // queued are parsed before it sees the exit signal.
            syncEventsReceive.ExitThreadEvent.Set(); // Stop reception loop
        }

        /// <summary>
        /// Runs on the receive thread. A timeout becomes bFrameReceptionTimeout with a null frame.
        /// Any other report becomes bFrameReceived with the unescaped payload, which is an empty
        /// array for a bare 0x7e 0x81 pair.
        /// </summary>
        private void Receivejc_SendReceiveCompleteDG(CSendReceiveResponseClass cSendReceiveResponseClass)
        {
            CNetworkSendReceivedData cNetworkSendReceivedData = new CNetworkSendReceivedData();
            if (cSendReceiveResponseClass.bReceptionTimeout == true) {
                cNetworkSendReceivedData.bFrameReceptionTimeout = true;
                cNetworkSendReceivedData.byFrame = null;
            } else {
                cNetworkSendReceivedData.bFrameReceived = true;
                cNetworkSendReceivedData.byFrame = cSendReceiveResponseClass.byBuffer;
            }
            Application.DoEvents();
            FrameTransceiverEvent(cNetworkSendReceivedData);
            Application.DoEvents(); 
        }

        // Transparency layer classes and structures 
        public class CSendReceiveResponseClass 
        {
            /// <summary>
            /// Unescaped payload between the markers; set only for a received frame.
            /// </summary>
            public byte[] byBuffer; 
            public bool bSendComplete;
            public bool bReceptionTimeout;
            /// <summary>
            /// Reset puts every field back to the no-result state, so a new response reports
            /// nothing until the job sets a flag.
            /// </summary>
            public CSendReceiveResponseClass() // Constructor
            {
                Reset();
            }
            public void Reset() 
            {
                byBuffer = null;
                bSendComplete = false;
                bReceptionTimeout = false;
            }
        }
        /// <summary>
        /// Pair of auto-reset events; each Set wakes one waiting thread and then clears itself. The
        /// jobs build their own wait arrays from the two properties rather than using EventArray.
        /// </summary>
        public class CSyncEvents                // Socket synchronization events
        {
            private EventWaitHandle _dataAvailableEvent;
            private EventWaitHandle _exitThreadEvent;
            private WaitHandle[] _eventArray;
            public CSyncEvents()
            {
                _dataAvailableEvent = new AutoResetEvent(false);
                _exitThreadEvent = new AutoResetEvent(false);
                _eventArray = new WaitHandle[2];
                _eventArray[0] = _exitThreadEvent;
                // Exit sits at index 0 because WaitAny reports the lowest signalled index, so a
                // waiter on this array would see exit ahead of data.
                _eventArray[1] = _dataAvailableEvent;
            }
            public EventWaitHandle ExitThreadEvent
            {
                get { return _exitThreadEvent; }
            }
            public EventWaitHandle DataAvailableEvent
            {
                get { return _dataAvailableEvent; }
            }
            public WaitHandle[] EventArray
            {
                get { return _eventArray; }
            }
        }

        // Processing thread for send/receive events
        public class CSendReceiveJobClass 
        {
            /// <summary>
            /// Last message read from the queue; overwritten on each read.
            /// </summary>
            public byte[] byData;                                                                       // Receiver/transmitter buffer
            /// <summary>
            /// TimeSpan counts 100 ns ticks, so 100000000 is 10 seconds of idle wait before the
            /// send loop checks the queue again.
            /// </summary>
            public int nTransmiterIdleTimeout;                                                  // 10 second timout
            /// <summary>
            /// 1000000000 ticks is 100 seconds. When that passes with no data, a frame started with
            /// 0x7e is dropped and reported as a timeout.
            /// </summary>
            public int nReceiverTimeout; // Receiver time out receive woker thread returns back
            private CSyncEvents _syncEvents;                                                      // Socket syncronization events
            private volatile CQUEUE qData;                                                        // MultiProcessor safe queue for data receiver/transmitter
            private NetworkTransceiverStreamDelegate SendTransparencyDG;
            /// <summary>
            /// Created and closed by this job. A wake on either one only makes the loop check the
            /// queue again.
            /// </summary>
            private EventWaitHandle _eventAck;
            private EventWaitHandle _eventNack;
            private WaitHandle[] _eventArray;
            public event SendReceiveCompleteDelegate SendReceiveCompleteDG;

            public CSendReceiveJobClass(CSyncEvents cSyncEvents, NetworkTransceiverStreamDelegate SendTransparencyDGValue, CQUEUE qDataValue)
            {
                _syncEvents = cSyncEvents;
                SendTransparencyDG = SendTransparencyDGValue;
                qData = qDataValue;
                byData = null;
                nTransmiterIdleTimeout = 100000000; // 10 second time out
                nReceiverTimeout = 1000000000; // Receiver time out receive woker thread returns back
                _eventAck = new AutoResetEvent(false);
                _eventNack = new AutoResetEvent(false);
                // The order sets priority, because WaitAny returns the lowest signalled index. Ack
                // and nack come before exit, and exit comes before data available. The switch
                // cases in Send and Receive rely on these four indices.
                _eventArray = new WaitHandle[4];
                _eventArray[0] = _eventAck; // New data available ACK for data transmitting in buffer
                _eventArray[1] = _eventNack; // New data available NACK for data transmitting in buffer
                // Cleared before the thread starts, so an exit signal left over from an earlier
                // Stop call does not end the new thread at once.
                cSyncEvents.ExitThreadEvent.Reset();
                _eventArray[2] = cSyncEvents.ExitThreadEvent; // Exit thread
                // Clearing a stale data signal loses nothing, since both loops read the queue
                // count before they wait.
                cSyncEvents.DataAvailableEvent.Reset();
                _eventArray[3] = cSyncEvents.DataAvailableEvent; // New data available event plain 
            }
            /// <summary>
            /// Loops until the exit event is seen. While the queue has items, it frames and sends
            /// one message per pass; otherwise it waits on the four events for up to the idle
            /// timeout. For example, the payload 01 7E 02 goes out as 7E 01 00 7E 02 81.
            /// </summary>
            public void Send() 
            {
                TimeSpan nWorkerTimeout = new TimeSpan(nTransmiterIdleTimeout);
                bool bEventOccured = false;
                do 
                {
                    try 
                    {
                        if (qData.Count > 0) { // Check for new message in queue
                            byData = (byte[])qData.Data;
                            Application.DoEvents();
                            SendTransparencyDG (0x7e); // Frame boundary start
                            Application.DoEvents();
                            foreach (byte byBuffer in byData) 
                            {
                                // The two markers and the escape byte itself each get a 0x00 in
                                // front, so the receiver never meets a bare 0x7e or 0x81 inside a
                                // frame.
                                if ((byBuffer == 0x7e) || (byBuffer == 0x81) || (byBuffer == 0x00)) {
                                    SendTransparencyDG (0x00); // Data escape
                                    Application.DoEvents();
                                }
                                SendTransparencyDG (byBuffer);
                                Application.DoEvents();
                            } 
                            SendTransparencyDG (0x81); // Frame boundary end                                   
                            Application.DoEvents();
                            // Notify send complete event
                            CSendReceiveResponseClass cSendReceiveResponseClass = new CSendReceiveResponseClass();
                            cSendReceiveResponseClass.bSendComplete = true;
                            // Raised once the end marker has been handed to the sink. It means the
                            // bytes left this thread, not that the far end confirmed them.
                            SendReceiveCompleteDG(cSendReceiveResponseClass);
                            Application.DoEvents ();
                        } else {
                            // A timeout returns WaitHandle.WaitTimeout, which falls to default
                            // together with indices 0, 1 and 3, so the loop simply checks the
                            // queue again.
                            int nEventID = EventWaitHandle.WaitAny(_eventArray,nWorkerTimeout,true);
                            switch (nEventID) 
                            {
                                case (2) : // Exit thread event
                                           bEventOccured = true;
                                           break; 
                                default : // Acknowledge, new data or time out event
                                           break; 
                            }
                        }
                        Application.DoEvents();
                    }
                    catch (Exception) 
                    {
                        // Only the frame that failed is lost: the thread goes on with the next ones
                    }
                } while (bEventOccured == false); // Exit worker thread on exit event
                // The shared CSyncEvents stay open because the owning CTransparency passes them to
                // the next job it starts.
                _eventAck.Close();                      // The job's own events end with its thread
                _eventNack.Close();
            }

            /// <summary>
            /// Parses an endless byte stream with three pieces of state kept across queue chunks:
            /// whether a start marker was seen, whether the previous byte was the 0x00 escape, and
            /// the payload gathered so far. An exception outside the two guarded callback calls
            /// ends the thread without a report.
            /// </summary>
            public void Receive() 
            {
                try 
                {
                     TimeSpan nWorkerTimeout = new TimeSpan(nReceiverTimeout);
                     bool bEventOccured = false;
                     bool bStartPacketFound = false;
                     bool bEscapedState = false;
                     CARRAYLIST bMessageBuffer = new CARRAYLIST();
                     do 
                     {
                            if (qData.Count > 0) { // Check for new message in queue
                                byData = (byte[])qData.Data;
                                Application.DoEvents();
                                // Process data in rx stream until no data is available in rx stream buffer or until a frame boundary found
                                foreach (byte byBuffer in byData) 
                                {
                                    // Bytes before a start marker are dropped. For example, 55 7E
                                    // 01 00 7E 02 81 yields the payload 01 7E 02 and one callback.
                                    if (bStartPacketFound == false) {
                                        if (byBuffer == 0x7e) {
                                            bStartPacketFound = true;
                                        }
                                    } else {
                                        if (bEscapedState == false) {
                                            switch (byBuffer) {
                                                case 0x00 :
                                                        bEscapedState = true;
                                                        break;
                                                case 0x81 :
                                                        // Frame boundary found copy to response message
                                                        CSendReceiveResponseClass cSendReceiveResponseClass = new CSendReceiveResponseClass();
                                                        cSendReceiveResponseClass.bReceptionTimeout = false;
                                                        // Copied into a fixed array because the list is
                                                        // cleared as soon as the callback returns.
                                                        cSendReceiveResponseClass.byBuffer = new Byte[bMessageBuffer.Count];
                                                        bMessageBuffer.ReadAll().CopyTo (cSendReceiveResponseClass.byBuffer,0);
                                                        try
                                                        {
                                                            SendReceiveCompleteDG(cSendReceiveResponseClass);
                                                        }
                                                        catch (Exception)
                                                        {
                                                            // A subscriber that fails must not end the reception
                                                        }
                                                        Application.DoEvents();
                                                        // Make message buffer empty and reset state machine
                                                        bMessageBuffer.Clear (); 
                                                        bStartPacketFound = false;
                                                        bEscapedState = false;
                                                        break;
                                                // A second start marker inside a frame discards the
                                                // partial payload and begins a new frame; the start
                                                // state stays set.
                                                case 0x7e :
                                                        //Flush message buffer
                                                        bMessageBuffer.Clear();
                                                        break;
                                                default :
                                                        bMessageBuffer.Add (byBuffer); // Data byte 
                                                        break;
                                            }
                                        } else { // An escaped state so just be appended to message buffer
                                            // After an escape, a marker or 0x00 is kept as data.
                                            // Any other byte is kept together with the 0x00 before
                                            // it, so 00 05 yields 00 05.
                                            switch (byBuffer) 
                                            {
                                               case 0x00 :
                                               case 0x81 :
                                               case 0x7e :
                                                        bMessageBuffer.Add (byBuffer); // Data byte 
                                                        break;
                                               default :
                                                        bMessageBuffer.Add ((byte)0x00); 
                                                        bMessageBuffer.Add (byBuffer); // Data byte 
                                                        break;
                                            }
                                            bEscapedState = false;
                                        }
                                    }
                                    Application.DoEvents();
                                }
                            } else {
                                // Same four-handle wait as Send, but with the longer receiver
                                // timeout.
                                int nEventID = EventWaitHandle.WaitAny(_eventArray,nWorkerTimeout,true);
                                switch (nEventID) 
                                {
                                    case (0) : // Auto reset event
                                    case (1) : // Auto reset event
                                    case (3) : // Auto reset event
                                                break; 
                                    case (2) : // Exit thread event
                                                bEventOccured = true;
                                                break; 
                                    default : // Time out event
                                                Application.DoEvents();
                                                // Data may arrive just as the wait times out. In
                                                // that case the partial frame is kept and parsing
                                                // goes on with the new chunk.
                                                if (qData.Count <= 0) {
                                                    // Timeout occured notify main application frame reception timeout event
                                                    if (bStartPacketFound == true) { // Only if currently reception packet has started
                                                        CSendReceiveResponseClass cSendReceiveResponseClass = new CSendReceiveResponseClass();
                                                        cSendReceiveResponseClass.bReceptionTimeout = true;
                                                        try
                                                        {
                                                            SendReceiveCompleteDG(cSendReceiveResponseClass);
                                                        }
                                                        catch (Exception)
                                                        {
                                                            // A subscriber that fails must not end the reception
                                                        }
                                                        Application.DoEvents();
                                                    }
                                                    // Clear receiver internal variables and message buffer
                                                    bMessageBuffer.Clear();
                                                    bStartPacketFound = false;
                                                    bEscapedState = false;
                                                }
                                                break;
                                }
                           }
                           Application.DoEvents();
                    } while (bEventOccured == false); // Exit worker thread on exit event
                    _eventAck.Close();                  // The job's own events end with its thread
                    _eventNack.Close();
                }
                catch (Exception) 
                {
                }
            }

            // Error logging facilities
            public void LogError(string sMessage)
            {
                // Writes to the Application log of the local machine under this source name. The
                // message is trimmed first, so a null message throws NullReferenceException.
                using (EventLog cEventLog = new EventLog("Application", ".", "NetworkConnection.CTransparency"))
                {
                    cEventLog.WriteEntry(sMessage.Trim(), EventLogEntryType.Error);
                }
            }
            /// <summary>
            /// Same log and source as LogError, written with the Warning type.
            /// </summary>
            public void LogWarning(string sMessage)
            {
                using (EventLog cEventLog = new EventLog("Application", ".", "NetworkConnection.CTransparency"))
                {
                    cEventLog.WriteEntry(sMessage.Trim(), EventLogEntryType.Warning);
                }
            }
            /// <summary>
            /// Same log and source as LogError, written with the Information type.
            /// </summary>
            public void LogInformation(string sMessage)
            {
                using (EventLog cEventLog = new EventLog("Application", ".", "NetworkConnection.CTransparency"))
                {
                    cEventLog.WriteEntry(sMessage.Trim(), EventLogEntryType.Information);
                }
            }
        }
    }
}
