using System.Runtime.InteropServices;

namespace LormeFen
{
    /// <summary>
    /// Dispatch source interface for COM events; the method name must match the event name in
    /// LormeFen.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IClassEvents
    {
        /// <summary>
        /// The dispatch id must stay fixed so clients already bound to the event keep receiving it.
        /// </summary>
        [DispId(1)]
        void TraceEvent(string message, int traceLevel);
    }
}
