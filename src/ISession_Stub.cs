/*
 * Exposes managed ISession implementations to native code. CreateHandle stores each instance under
 * an integer ID and constructs a native handle that carries that ID, the ISessionDelegates
 * callback table and the OnRelease delegate. GetObjFromHandle turns a local handle back into its
 * instance by that ID. Each native call lands in a static callback that resolves the instance,
 * converts the raw arguments with AccessoriConverter and invokes the ISession method, converting
 * any result back to a handle. OnRelease drops the ID and the instance-to-handle entry once the
 * native handle is released.
 */
namespace Ixvera.IFace.Accessori
{
    using System;
    using System.Collections.Generic;

    using Ixvera.Proglibs.Dus;

    /// <summary>
    /// Passed to the construct call as the callback table. With the default sequential struct
    /// layout, the order of these twelve fields decides where each delegate sits, so reordering
    /// them changes that layout.
    /// </summary>
    internal struct ISessionDelegates
    {
        // Method definitions
        private ISession_ConnectServiceControlDelegate ConnectServiceControl;
        private ISession_DisconnectServiceControlDelegate DisconnectServiceControl;
        private ISession_OpenPortDelegate OpenPort;
        private ISession_ClosePortDelegate ClosePort;
        private ISession_EngineConnectionAvailableDelegate EngineConnectionAvailable;
        private ISession_SetEpcDelegate SetEpc;
        private ISession_ResetEpcDelegate ResetEpc;
        private ISession_DisconnectSequenceStartingDelegate DisconnectSequenceStarting;
        private ISession_GetPortDelegate GetPort;
        private ISession_SubscribeDelegate Subscribe;
        private ISession_UnsubscribeDelegate Unsubscribe;
        private ISession_CloseDelegate Close;

        // Constructor for all delegates
        internal ISessionDelegates(ISession_ConnectServiceControlDelegate connectServiceControl, ISession_DisconnectServiceControlDelegate disconnectServiceControl, ISession_OpenPortDelegate openPort, ISession_ClosePortDelegate closePort, ISession_EngineConnectionAvailableDelegate engineConnectionAvailable, ISession_SetEpcDelegate setEpc, ISession_ResetEpcDelegate resetEpc, ISession_DisconnectSequenceStartingDelegate disconnectSequenceStarting, ISession_GetPortDelegate getPort, ISession_SubscribeDelegate subscribe, ISession_UnsubscribeDelegate unsubscribe, ISession_CloseDelegate close)
        {
            this.ConnectServiceControl = connectServiceControl;
            this.DisconnectServiceControl = disconnectServiceControl;
            this.OpenPort = openPort;
            this.ClosePort = closePort;
            this.EngineConnectionAvailable = engineConnectionAvailable;
            this.SetEpc = setEpc;
            this.ResetEpc = resetEpc;
            this.DisconnectSequenceStarting = disconnectSequenceStarting;
            this.GetPort = getPort;
            this.Subscribe = subscribe;
            this.Unsubscribe = unsubscribe;
            this.Close = close;
        }
    }

    internal class SessionStub
    {
        /// <summary>
        /// Source of IDs; each new stub handle takes the current value, and the counter is then
        /// incremented.
        /// </summary>
        private static int mISessionId;
        /// <summary>
        /// Maps each ID to its instance; every callback reads it through GetObjFromHandle.
        /// </summary>
        private static Dictionary<int, ISession> mReferences = new Dictionary<int, ISession>();
        /// <summary>
        /// Maps each instance to its current native handle, so passing the same session twice can
        /// reuse one handle.
        /// </summary>
        private static Dictionary<ISession, IntPtr> mStubs = new Dictionary<ISession, IntPtr>();
        /// <summary>
        /// Static fields keep these delegate objects reachable for the lifetime of the type.
        /// </summary>
        private static ISession_OnReleaseDelegate onReleaseDelegate = new ISession_OnReleaseDelegate(OnRelease);
        private static ISessionDelegates callbackDelegates = new ISessionDelegates(
            new ISession_ConnectServiceControlDelegate(ConnectServiceControl), 
            new ISession_DisconnectServiceControlDelegate(DisconnectServiceControl), 
            new ISession_OpenPortDelegate(OpenPort), 
            new ISession_ClosePortDelegate(ClosePort), 
            new ISession_EngineConnectionAvailableDelegate(EngineConnectionAvailable), 
            new ISession_SetEpcDelegate(SetEpc), 
            new ISession_ResetEpcDelegate(ResetEpc), 
            new ISession_DisconnectSequenceStartingDelegate(DisconnectSequenceStarting), 
            new ISession_GetPortDelegate(GetPort), 
            new ISession_SubscribeDelegate(Subscribe), 
            new ISession_UnsubscribeDelegate(Unsubscribe), 
            new ISession_CloseDelegate(Close));

        private static IntPtr mHandle;

        // Create a handle of a stub which needs to be sent to the client (passed as input or return value)
        internal static IntPtr CreateHandle(ISession serverInstance)
        {
            lock (mStubs)
            {
                // Reuse needs both an existing entry and a non-zero try_add_ref. A failed try
                // falls through and replaces the entry with a freshly constructed handle.
                IntPtr TheReturnValue;
                // Try to find the incoming reference in the existing stubs
                if (mStubs.ContainsKey(serverInstance) && CWrapper.accessori_session__try_add_ref(mStubs[serverInstance]) != 0)
                {
                    // Return the existing instance
                    TheReturnValue = mStubs[serverInstance];
                }
                else
                {
                    // Get the internal ID and store the object
                    int TheInternalId;
                    lock (mReferences)
                    {
                        // Example: with mISessionId at 4, this session gets ID 4, the counter
                        // becomes 5, and the handle's data value is 4.
                        TheInternalId = mISessionId++;
                        mReferences[TheInternalId] = serverInstance;
                    }
                    // Create the value for the C-wrapper
                    TheReturnValue = CWrapper.accessori_session__construct(callbackDelegates, new IntPtr(TheInternalId), 
                        TargetCommLibType.COMM_LIB_TYPE__LOCAL, onReleaseDelegate);
                    mStubs[serverInstance] = TheReturnValue;
                }
                return TheReturnValue;
            }
        }

        // Convert the incoming handle to an instance of the managed object
        internal static ISession GetObjFromHandle(IntPtr serverInstance)
        {
            ISession TheReturnValue = null;
            lock (mReferences)
            {
                // The data value is used as an ID only when is_local returns non-zero; otherwise
                // null is returned, and the converters then make a SessionProxy.
                if (CWrapper.accessori_session__is_local(serverInstance, TargetCommLibType.COMM_LIB_TYPE__LOCAL) != 0)
                {
                    TheReturnValue = mReferences[CWrapper.accessori_session__data(serverInstance).ToInt32()];
                }
            }
            return TheReturnValue;
        }
        internal static IntPtr Handle
        {
            get
            {
                return mHandle;
            }
            set
            {
                mHandle = value;
            }
        }

        // Registered via delegates in the IPC-library
        internal static void OnRelease(IntPtr serverInstance)
        {
            // The ID is read from the released handle's data value, which is the value
            // CreateHandle stored.
            int TheInternalId = CWrapper.accessori_session__data(serverInstance).ToInt32();
            
            // Delete the entry from both maps
            ISession TheManagedInstance;
            // The two maps are locked one after the other, never both at once, whereas
            // CreateHandle takes mReferences inside mStubs.
            lock (mReferences)
            {
                TheManagedInstance = mReferences[TheInternalId];
                mReferences.Remove(TheInternalId);
            }
            lock (mStubs)
            {
                // If CreateHandle has since replaced this instance's entry with a newer handle,
                // that entry stays.
                if (mStubs.ContainsKey(TheManagedInstance) && mStubs[TheManagedInstance] == serverInstance)
                {
                    mStubs.Remove(TheManagedInstance);
                }
            }
        }

        internal static void ConnectServiceControl(IntPtr instance, int deviceId, IntPtr deviceIp)
        {
            ISession TheServerInstance = GetObjFromHandle(instance);
            int TheDeviceId = AccessoriConverter.Convert_accessori__int_t_TO_int(deviceId);

            // A zero deviceIp arrives as null; otherwise the bytes up to the first zero byte are
            // decoded as UTF-8.
            string TheDeviceIp = AccessoriConverter.Convert_accessori__string_h_TO_string(deviceIp);
            
            TheServerInstance.ConnectServiceControl(TheDeviceId, TheDeviceIp);
        }

        internal static void DisconnectServiceControl(IntPtr instance)
        {
            ISession TheServerInstance = GetObjFromHandle(instance);
            
            TheServerInstance.DisconnectServiceControl();
        }

        internal static void OpenPort(IntPtr instance, int type)
        {
            ISession TheServerInstance = GetObjFromHandle(instance);
            // The cast accepts any integer, including values that match no named PortType member.
            PortType TheType = AccessoriConverter.Convert_accessori_port_type_t_TO_PortType(type);
            
            TheServerInstance.OpenPort(TheType);
        }

        internal static void ClosePort(IntPtr instance, int type)
        {
            ISession TheServerInstance = GetObjFromHandle(instance);
            PortType TheType = AccessoriConverter.Convert_accessori_port_type_t_TO_PortType(type);
            
            TheServerInstance.ClosePort(TheType);
        }

        internal static void EngineConnectionAvailable(IntPtr instance)
        {
            ISession TheServerInstance = GetObjFromHandle(instance);
            
            TheServerInstance.EngineConnectionAvailable();
        }

        internal static void SetEpc(IntPtr instance, IntPtr epc)
        {
            ISession TheServerInstance = GetObjFromHandle(instance);
            // A handle from a local EpcStub returns the original managed EPC; any other handle is
            // wrapped in an EpcProxy that holds its own reference.
            IEpc TheEpc = AccessoriConverter.Convert_accessori_epc_h_TO_IEpc(epc);
            
            TheServerInstance.SetEpc(TheEpc);
        }

        internal static void ResetEpc(IntPtr instance)
        {
            ISession TheServerInstance = GetObjFromHandle(instance);
            
            TheServerInstance.ResetEpc();
        }

        internal static void DisconnectSequenceStarting(IntPtr instance)
        {
            ISession TheServerInstance = GetObjFromHandle(instance);
            
            TheServerInstance.DisconnectSequenceStarting();
        }

        internal static IntPtr GetPort(IntPtr instance, int type)
        {
            ISession TheServerInstance = GetObjFromHandle(instance);
            PortType TheType = AccessoriConverter.Convert_accessori_port_type_t_TO_PortType(type);
            
            // The returned port handle carries a reference for the native caller: either an
            // add_ref on a PortProxy's handle or a stub handle from PortStub.
            return AccessoriConverter.Convert_IPort_TO_accessori_port_h(TheServerInstance.GetPort(TheType));
        }

        internal static void Subscribe(IntPtr instance, int eventId, IntPtr client)
        {
            ISession TheServerInstance = GetObjFromHandle(instance);
            int TheEventId = AccessoriConverter.Convert_accessori__int_t_TO_int(eventId);

            // Resolved the same way as SetEpc's argument, through EventClientStub or a new
            // EventClientProxy.
            IEventClient TheClient = AccessoriConverter.Convert_accessori_event_client_h_TO_IEventClient(client);
            
            TheServerInstance.Subscribe(TheEventId, TheClient);
        }

        internal static void Unsubscribe(IntPtr instance)
        {
            ISession TheServerInstance = GetObjFromHandle(instance);
            
            TheServerInstance.Unsubscribe();
        }

        internal static void Close(IntPtr instance)
        {
            ISession TheServerInstance = GetObjFromHandle(instance);
            
            // Only forwards the call; the entries in mReferences and mStubs are removed by
            // OnRelease, not here.
            TheServerInstance.Close();
        }
    }
}
