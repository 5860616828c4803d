/*
 * Exposes a COM socket control to .NET: its dispatch interface carries calls such as sending
 * packets or closing the socket, and its events interface carries three callbacks back (message
 * received, error, close). When a .NET handler is attached to one of those events, the add goes
 * through the event provider. On first use the provider finds the control's connection point, then
 * creates a sink helper that holds that one delegate and advises it to get a cookie. The control
 * calls every advised sink for each event, and each helper forwards only the event whose delegate
 * it holds. Removing a handler or disposing the provider unadvises by cookie, and releasing the
 * last sink drops the connection point so the next add looks it up again.
 */
namespace PeldaLia
{
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Runtime.CompilerServices;
    using System;
    using System.Collections;
    using System.Threading;
    
    
    /// <summary>
    /// The control calls back through this object. The provider advises one instance per attached
    /// handler and sets exactly one of its three delegates, so the other two methods do nothing for
    /// that instance.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class _DTorbevanClientSocketEvents_SinkHelper : _DTorbevanClientSocketEvents
    {
        /// <summary>
        /// Set only by the provider's SocketRecieve add accessor, after Advise has returned.
        /// </summary>
        public _DTorbevanClientSocketEvents_SocketRecieveEventHandler m_SocketRecieveDelegate;
        
        public _DTorbevanClientSocketEvents_SocketErrEventHandler m_SocketErrDelegate;
        
        public _DTorbevanClientSocketEvents_SocketCloseEventHandler m_SocketCloseDelegate;
        
        /// <summary>
        /// Cookie that Advise returned for this helper; the provider passes it to Unadvise to
        /// detach exactly this sink.
        /// </summary>
        public int m_dwCookie;
        
        public void SocketRecieve(string sMsg)
        {
            // The null check also covers the short window between Advise and the delegate being
            // stored, when the control may already call in.
            if ((m_SocketRecieveDelegate != null))
            {
                m_SocketRecieveDelegate(sMsg);
                return;
            }
        }
        
        public void SocketErr(string sErrMsg)
        {
            if ((m_SocketErrDelegate != null))
            {
                m_SocketErrDelegate(sErrMsg);
                return;
            }
        }
        
        public void SocketClose()
        {
            if ((m_SocketCloseDelegate != null))
            {
                m_SocketCloseDelegate();
                return;
            }
        }
        
        /// <summary>
        /// Internal, so helpers are created inside this assembly; the cookie stays 0 until the
        /// provider fills it in from Advise.
        /// </summary>
        internal _DTorbevanClientSocketEvents_SinkHelper()
        {
            this.m_dwCookie = 0;
            this.m_SocketRecieveDelegate = null;
            this.m_SocketErrDelegate = null;
            this.m_SocketCloseDelegate = null;
        }
    }
    
    /// <summary>
    /// The runtime builds this provider for a control instance and passes that control as the
    /// container, as named by the ComEventInterface attribute on the event interface. All three
    /// events share one connection point and one list of sink helpers.
    /// </summary>
    internal sealed class _DTorbevanClientSocketEvents_EventProvider : _DTorbevanClientSocketEvents_Event, System.IDisposable
    {
        
        /// <summary>
        /// The control, cast to its connection-point container; set once in the constructor and
        /// used only by Init.
        /// </summary>
        private IConnectionPointContainer m_ConnectionPointContainer;
        
        /// <summary>
        /// Every sink currently advised, across all three events; null before the first add and
        /// again after the last sink is removed or on Dispose.
        /// </summary>
        private ArrayList m_aEventSinkHelpers;
        
        /// <summary>
        /// Connection point for the events interface; null means not yet initialised or already
        /// released, which is what the add accessors test.
        /// </summary>
        private IConnectionPoint m_ConnectionPoint;
        
        private void Init()
        {
            IConnectionPoint connectionPoint = null;
            // The events interface's GUID selects which connection point the control returns.
            System.Guid eventsInterfaceId = typeof(_DTorbevanClientSocketEvents).GUID;
            // A failing lookup surfaces as an exception from this call, before any field changes,
            // so the provider stays uninitialised and the next add tries again.
            this.m_ConnectionPointContainer.FindConnectionPoint(ref eventsInterfaceId, out connectionPoint);
            this.m_ConnectionPoint = connectionPoint;
            this.m_aEventSinkHelpers = new ArrayList();
        }
        
        public event _DTorbevanClientSocketEvents_SocketRecieveEventHandler SocketRecieve
        {
            add
            {
                // Locking on the provider serialises adds, removes and Dispose for the same
                // control.
                System.Threading.Monitor.Enter(this);
                try
                {
                    // Lazy setup: the first handler attached, or the first after everything was
                    // released, finds the connection point and creates a fresh list.
                    if ((this.m_ConnectionPoint == null))
                    {
                        this.Init();
                    }
                    // Each handler gets its own helper and its own Advise, so with two handlers
                    // attached the control calls two sinks.
                    _DTorbevanClientSocketEvents_SinkHelper sinkHelper = new _DTorbevanClientSocketEvents_SinkHelper();
                    int cookie = 0;
                    // Advise runs before the helper is stored; if it throws, nothing is added to
                    // the list.
                    this.m_ConnectionPoint.Advise(sinkHelper, out cookie);
                    sinkHelper.m_dwCookie = cookie;
                    sinkHelper.m_SocketRecieveDelegate = value;
                    this.m_aEventSinkHelpers.Add(sinkHelper);
                }
                finally
                {
                    System.Threading.Monitor.Exit(this);
                }
            }
            remove
            {
                System.Threading.Monitor.Enter(this);
                try
                {
                    // A null list means nothing is advised, so removing does nothing.
                    if ((this.m_aEventSinkHelpers != null))
                    {
                        int cnt = this.m_aEventSinkHelpers.Count;
                        int index = 0;
                        for (
                        ; (index < cnt); 
                        index = (index + 1))
                        {
                            _DTorbevanClientSocketEvents_SinkHelper sinkHelper = ((_DTorbevanClientSocketEvents_SinkHelper)(this.m_aEventSinkHelpers[index]));
                            // Matching uses delegate equality, and the break after a match removes
                            // only the first matching helper, so a handler attached twice needs
                            // two removes.
                            if (((sinkHelper.m_SocketRecieveDelegate != null) 
                                        && (sinkHelper.m_SocketRecieveDelegate.Equals(value) == true)))
                            {
                                this.m_aEventSinkHelpers.RemoveAt(index);
                                this.m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                                // cnt is the count taken before RemoveAt, so cnt == 1 means the
                                // removed helper was the only sink left of any event type; the
                                // connection point is then released and both fields reset, so a
                                // later add runs Init again. Example: with one receive handler and
                                // one close handler attached, removing the receive handler sees
                                // cnt 2 and keeps the connection.
                                if ((cnt == 1))
                                {
                                    Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                    this.m_ConnectionPoint = null;
                                    this.m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(this);
                }
            }
        }
        
        /// <summary>
        /// Same add and remove logic as SocketRecieve, storing the handler in the helper's error
        /// slot, so matching on removal looks only at error handlers.
        /// </summary>
        public event _DTorbevanClientSocketEvents_SocketErrEventHandler SocketErr
        {
            add
            {
                System.Threading.Monitor.Enter(this);
                try
                {
                    if ((this.m_ConnectionPoint == null))
                    {
                        this.Init();
                    }
                    _DTorbevanClientSocketEvents_SinkHelper sinkHelper = new _DTorbevanClientSocketEvents_SinkHelper();
                    int cookie = 0;
                    this.m_ConnectionPoint.Advise(sinkHelper, out cookie);
                    sinkHelper.m_dwCookie = cookie;
                    sinkHelper.m_SocketErrDelegate = value;
                    this.m_aEventSinkHelpers.Add(sinkHelper);
                }
                finally
                {
                    System.Threading.Monitor.Exit(this);
                }
            }
            remove
            {
                System.Threading.Monitor.Enter(this);
                try
                {
                    if ((this.m_aEventSinkHelpers != null))
                    {
                        int cnt = this.m_aEventSinkHelpers.Count;
                        int index = 0;
                        for (
                        ; (index < cnt); 
                        index = (index + 1))
                        {
                            _DTorbevanClientSocketEvents_SinkHelper sinkHelper = ((_DTorbevanClientSocketEvents_SinkHelper)(this.m_aEventSinkHelpers[index]));
                            if (((sinkHelper.m_SocketErrDelegate != null) 
                                        && (sinkHelper.m_SocketErrDelegate.Equals(value) == true)))
                            {
                                this.m_aEventSinkHelpers.RemoveAt(index);
                                this.m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                                if ((cnt == 1))
                                {
                                    Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                    this.m_ConnectionPoint = null;
                                    this.m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(this);
                }
            }
        }
        
        /// <summary>
        /// Same add and remove logic as SocketRecieve, storing the handler in the helper's close
        /// slot.
        /// </summary>
        public event _DTorbevanClientSocketEvents_SocketCloseEventHandler SocketClose
        {
            add
            {
                System.Threading.Monitor.Enter(this);
                try
                {
                    if ((this.m_ConnectionPoint == null))
                    {
                        this.Init();
                    }
                    _DTorbevanClientSocketEvents_SinkHelper sinkHelper = new _DTorbevanClientSocketEvents_SinkHelper();
                    int cookie = 0;
                    this.m_ConnectionPoint.Advise(sinkHelper, out cookie);
                    sinkHelper.m_dwCookie = cookie;
                    sinkHelper.m_SocketCloseDelegate = value;
                    this.m_aEventSinkHelpers.Add(sinkHelper);
                }
                finally
                {
                    System.Threading.Monitor.Exit(this);
                }
            }
            remove
            {
                System.Threading.Monitor.Enter(this);
                try
                {
                    if ((this.m_aEventSinkHelpers != null))
                    {
                        int cnt = this.m_aEventSinkHelpers.Count;
                        int index = 0;
                        for (
                        ; (index < cnt); 
                        index = (index + 1))
                        {
                            _DTorbevanClientSocketEvents_SinkHelper sinkHelper = ((_DTorbevanClientSocketEvents_SinkHelper)(this.m_aEventSinkHelpers[index]));
                            if (((sinkHelper.m_SocketCloseDelegate != null) 
                                        && (sinkHelper.m_SocketCloseDelegate.Equals(value) == true)))
                            {
                                this.m_aEventSinkHelpers.RemoveAt(index);
                                this.m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                                if ((cnt == 1))
                                {
                                    Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                    this.m_ConnectionPoint = null;
                                    this.m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(this);
                }
            }
        }
        
        /// <summary>
        /// The cast throws if the object does not implement IConnectionPointContainer; no
        /// connection point is looked up until the first add.
        /// </summary>
        public _DTorbevanClientSocketEvents_EventProvider(object container)
        {
            this.m_ConnectionPointContainer = ((IConnectionPointContainer)(container));
        }
        
        /// <summary>
        /// Detaches every sink still advised and releases the connection point, so the control
        /// stops calling the handlers.
        /// </summary>
        public void Dispose()
        {
            System.Threading.Monitor.Enter(this);
            try
            {
                // Init assigns the connection point and the list together, and every release
                // clears both, so the list is non-null here.
                if ((this.m_ConnectionPoint != null))
                {
                    int cnt = this.m_aEventSinkHelpers.Count;
                    int index = 0;
                    for (
                    ; (index < cnt); 
                    index = (index + 1))
                    {
                        _DTorbevanClientSocketEvents_SinkHelper sinkHelper = ((_DTorbevanClientSocketEvents_SinkHelper)(this.m_aEventSinkHelpers[index]));
                        // Unadvising every cookie detaches the handlers of all three events at
                        // once.
                        this.m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                    }
                    Marshal.ReleaseComObject(this.m_ConnectionPoint);
                    this.m_ConnectionPoint = null;
                    this.m_aEventSinkHelpers = null;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
            // Runs outside the lock and whether or not anything was advised.
            System.GC.SuppressFinalize(this);
        }
    }
    
    /// <summary>
    /// Runtime-callable class for the control. Its extern members have no managed body; each call
    /// reaches the COM object through IDispatch by its DispId. ComSourceInterfaces names the events
    /// interface whose callbacks it exposes as .NET events.
    /// </summary>
    [ComImport()]
    [TypeLibType(TypeLibTypeFlags.FCanCreate | TypeLibTypeFlags.FControl)]
    [ComSourceInterfaces("PeldaLia._DTorbevanClientSocketEvents\0\0")]
    [Guid("AB49E055-82D4-4266-80AE-56C0288EA411")]
    [ClassInterface(ClassInterfaceType.None)]
    public class TorbevanClientSocketClass : _DTorbevanClientSocket, TorbevanClientSocket, _DTorbevanClientSocketEvents_Event
    {
        
        /// <summary>
        /// These DispIds must stay identical to those on _DTorbevanClientSocket, because calls are
        /// dispatched by id, not by name.
        /// </summary>
        [DispId(1)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern bool CloseSocket();
        
        [DispId(2)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern bool SendPacket([MarshalAs(UnmanagedType.BStr)] string sIP, int nPortNum, [MarshalAs(UnmanagedType.BStr)] string sMsg);
        
        [DispId(3)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern bool UseUnicode(bool bIsUnicode);
        
        [DispId(4)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern bool UseAscii(bool bIsAscii);
        
        [DispId(5)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern bool WriteLogFile([MarshalAs(UnmanagedType.BStr)] string FileName, [MarshalAs(UnmanagedType.BStr)] string LogText);
        
        [DispId(6)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern short MultiSendPacket([MarshalAs(UnmanagedType.BStr)] string szIP, int nPort, [MarshalAs(UnmanagedType.BStr)] string szMsg);
        
        [DispId(-552)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void AboutBox();
        
        /// <summary>
        /// Attaching or detaching a handler on these extern events is routed to the event provider
        /// named by the ComEventInterface attribute.
        /// </summary>
        public virtual extern event _DTorbevanClientSocketEvents_SocketRecieveEventHandler SocketRecieve;
        
        public virtual extern event _DTorbevanClientSocketEvents_SocketErrEventHandler SocketErr;
        
        public virtual extern event _DTorbevanClientSocketEvents_SocketCloseEventHandler SocketClose;
    }
    
    /// <summary>
    /// Dispatch interface of the control; every member is invoked through IDispatch with the listed
    /// DispId.
    /// </summary>
    [ComImport()]
    [Guid("955625CA-4EA0-4E80-BD92-6C7784D3B158")]
    [TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDispatchable)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _DTorbevanClientSocket
    {
        
        [DispId(1)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        bool CloseSocket();
        
        [DispId(2)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        bool SendPacket([MarshalAs(UnmanagedType.BStr)] string sIP, int nPortNum, [MarshalAs(UnmanagedType.BStr)] string sMsg);
        
        [DispId(3)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        bool UseUnicode(bool bIsUnicode);
        
        [DispId(4)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        bool UseAscii(bool bIsAscii);
        
        [DispId(5)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        bool WriteLogFile([MarshalAs(UnmanagedType.BStr)] string FileName, [MarshalAs(UnmanagedType.BStr)] string LogText);
        
        [DispId(6)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        short MultiSendPacket([MarshalAs(UnmanagedType.BStr)] string szIP, int nPort, [MarshalAs(UnmanagedType.BStr)] string szMsg);
        
        [DispId(-552)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void AboutBox();
    }
    
    /// <summary>
    /// Shares the dispatch interface's GUID. The CoClass attribute lets code write new
    /// TorbevanClientSocket() to create TorbevanClientSocketClass, and this one type offers both
    /// the methods and the events.
    /// </summary>
    [ComImport()]
    [Guid("955625CA-4EA0-4E80-BD92-6C7784D3B158")]
    [CoClass(typeof(TorbevanClientSocketClass))]
    public interface TorbevanClientSocket : _DTorbevanClientSocket, _DTorbevanClientSocketEvents_Event
    {
    }
    
    /// <summary>
    /// Outgoing interface the control calls. Its GUID is the one Init passes to
    /// FindConnectionPoint, the sink helper implements it, and DispIds 1 to 3 select which helper
    /// method the control invokes.
    /// </summary>
    [ComImport()]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("846FFC8C-C7DF-4BB2-BCA5-5AD1089E9B50")]
    public interface _DTorbevanClientSocketEvents
    {
        
        [DispId(1)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void SocketRecieve([MarshalAs(UnmanagedType.BStr)] string sMsg);
        
        [DispId(2)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void SocketErr([MarshalAs(UnmanagedType.BStr)] string sErrMsg);
        
        [DispId(3)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void SocketClose();
    }
    
    /// <summary>
    /// Managed event view of the events interface. The attribute pairs it with the provider class
    /// that implements add, remove and Dispose, and ComVisible(false) keeps it out of COM.
    /// </summary>
    [ComEventInterface(typeof(_DTorbevanClientSocketEvents), typeof(_DTorbevanClientSocketEvents_EventProvider))]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    [ComVisible(false)]
    public interface _DTorbevanClientSocketEvents_Event
    {
        
        event _DTorbevanClientSocketEvents_SocketRecieveEventHandler SocketRecieve;
        
        event _DTorbevanClientSocketEvents_SocketErrEventHandler SocketErr;
        
        event _DTorbevanClientSocketEvents_SocketCloseEventHandler SocketClose;
    }
    
    /// <summary>
    /// Handler types for the three events, hidden from COM; string arguments arrive marshalled from
    /// BSTRs.
    /// </summary>
    [ComVisible(false)]
    public delegate void _DTorbevanClientSocketEvents_SocketCloseEventHandler();
    
    [ComVisible(false)]
    public delegate void _DTorbevanClientSocketEvents_SocketErrEventHandler([MarshalAs(UnmanagedType.BStr)] string sErrMsg);
    
    [ComVisible(false)]
    public delegate void _DTorbevanClientSocketEvents_SocketRecieveEventHandler([MarshalAs(UnmanagedType.BStr)] string sMsg);
}
