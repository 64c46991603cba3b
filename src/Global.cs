/*
 * Declares an empty CGlobal class and SyncEvents, a pair of auto-reset events that tell a worker
 * thread either to exit or that its state changed.
 */
using System.Threading;

using System.Windows.Forms;

namespace RalroVel
{
    public class CGlobal
    {
        public CGlobal()
        {
        }
    }
    public sealed class SyncEvents
    {
        private volatile EventWaitHandle _currentStateChangedEvent;
        private volatile EventWaitHandle _exitThreadEvent;
        private volatile WaitHandle[] _eventArray;
        public SyncEvents()
        {
            _currentStateChangedEvent = new AutoResetEvent(false);
            _exitThreadEvent = new AutoResetEvent(false);
            _eventArray = new WaitHandle[2];
            // Exit sits at index 0 because WaitAny reports the lowest signalled index, so exit
            // wins over a state change signalled at the same time.
            _eventArray[0] = _exitThreadEvent;
            _eventArray[1] = _currentStateChangedEvent;
        }
        public EventWaitHandle ExitThreadEvent
        {
            get { return _exitThreadEvent; }
        }
        public EventWaitHandle CurrentStateChangedEvent
        {
            get { return _currentStateChangedEvent; }
        }
        public WaitHandle[] EventArray
        {
            get { return _eventArray; }
        }
        /// <summary>
        /// Closes both events; the array keeps the closed handles.
        /// </summary>
        public void Close()
        {
            _currentStateChangedEvent.Close();
            _exitThreadEvent.Close();
        }
    }
}
