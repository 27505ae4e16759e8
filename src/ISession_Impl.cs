/*
 * Managed proxy for a native session handle, built like the accessor proxy. CreateObjFromHandle
 * returns one shared SessionProxy per live handle and counts the hand-outs, Dispose() returns
 * them, and the reference taken at construction is dropped when the last one is returned. Each
 * ISession method converts its arguments to native form, calls the matching CWrapper session
 * function on mHandle, and then releases what the conversion produced: strings are destructed, and
 * object handles lose the reference that conversion added. GetPort converts the returned handle
 * back into a managed IPort.
 */
namespace Ixvera.IFace.Accessori
{
    using System;
    using System.Collections.Generic;

	using Ixvera.Proglibs.Dus;

    internal class SessionProxy : ISession, IDisposable
    {
        /// <summary>
        /// Keyed by native handle. The references are weak so an undisposed proxy can still be
        /// collected, after which the next lookup makes a new proxy.
        /// </summary>
        private static Dictionary<IntPtr, WeakReference> mProxies = new Dictionary<IntPtr,WeakReference>();
        /// <summary>
        /// Counts the proxy objects created for each handle; the native reference is released when
        /// this count drops to zero.
        /// </summary>
        private static Dictionary<IntPtr, int> mReferenceCounts = new Dictionary<IntPtr,int>();

        /// <summary>
        /// Number of outstanding CreateObjFromHandle results for this proxy; each Dispose() takes
        /// one back.
        /// </summary>
        private int mObjectReferenceCount;
        private IntPtr mHandle;
        private bool mDisposed;

        // Constructor, destructor and dispose
        private SessionProxy(IntPtr instance)
        {
            // This add_ref is the reference that Dispose later releases.
            this.mHandle = instance;
            CWrapper.accessori_session__add_ref(instance);
        }

        /// <summary>
        /// Runs with disposing set to false: counts stay untouched, and the assertion checks that
        /// Dispose has already completed.
        /// </summary>
        ~SessionProxy()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            lock (mProxies)
            {
                if (disposing)
                {
                    // We can free the object if there are no references
                    mObjectReferenceCount--;
                }

				Dus.Trace3("Dispose called object reference count: " + mObjectReferenceCount + ", for object: " + this.mHandle.ToString() + ", disposing: " + disposing.ToString() + " , already disposed: " + this.mDisposed.ToString() + ".");
				Dus.Assert(disposing || this.mDisposed, "IPC object not disposed, destructor was called with IPC references left!");

                // Example: a proxy handed out three times needs three Dispose() calls. Only the
                // third lowers mReferenceCounts, and if that reaches zero it drops both map
                // entries and the native reference.
                if (disposing && mObjectReferenceCount == 0 && this.mDisposed == false)
                {
                    // Make sure we dispose only once
                    this.mDisposed = true;
                    // Release the object context in the registry
                    mReferenceCounts[this.mHandle]--;
                    if (mReferenceCounts[this.mHandle] == 0)
                    {
                        mProxies.Remove(this.mHandle);
                        mReferenceCounts.Remove(this.mHandle);
                        CWrapper.accessori_session__remove_ref(this.mHandle);
                    }
                }
            }
        }
        //Methods
        public void ConnectServiceControl(int deviceId, string deviceIp)
        {
            int TheDeviceId = AccessoriConverter.Convert_int_TO_accessori__int_t(deviceId);

            // A null deviceIp becomes a zero pointer; otherwise a native string is built from its
            // UTF-8 bytes and destructed after the call.
            IntPtr TheDeviceIpPointer = AccessoriConverter.Convert_string_TO_accessori__string_h(deviceIp);

            CWrapper.accessori_session_connect_service_control(this.mHandle, TheDeviceId, TheDeviceIpPointer);
            CWrapper.accessori_string__destruct(TheDeviceIpPointer);
        }

        public void DisconnectServiceControl()
        {
            CWrapper.accessori_session_disconnect_service_control(this.mHandle);
        }

        public void OpenPort(PortType type)
        {
            // Passes the enum's integer value unchanged.
            int TheType = AccessoriConverter.Convert_PortType_TO_accessori_port_type_t(type);

            CWrapper.accessori_session_open_port(this.mHandle, TheType);
        }

        public void ClosePort(PortType type)
        {
            int TheType = AccessoriConverter.Convert_PortType_TO_accessori_port_type_t(type);

            CWrapper.accessori_session_close_port(this.mHandle, TheType);
        }

        public void EngineConnectionAvailable()
        {
            CWrapper.accessori_session_engine_connection_available(this.mHandle);
        }

        public void SetEpc(IEpc epc)
        {
            // The epc handle carries a reference from conversion, either an add_ref on a proxy's
            // handle or a stub handle, so that reference is removed after the native call.
            IntPtr TheEpcPointer = AccessoriConverter.Convert_IEpc_TO_accessori_epc_h(epc);
            CWrapper.accessori_session_set_epc(this.mHandle, TheEpcPointer);
            CWrapper.accessori_epc__remove_ref(TheEpcPointer);
        }

        public void ResetEpc()
        {
            CWrapper.accessori_session_reset_epc(this.mHandle);
        }

        public void DisconnectSequenceStarting()
        {
            CWrapper.accessori_session_disconnect_sequence_starting(this.mHandle);
        }

        public IPort GetPort(PortType type)
        {
            int TheType = AccessoriConverter.Convert_PortType_TO_accessori_port_type_t(type);
            IntPtr TheReturnValuePointer = CWrapper.accessori_session_get_port(this.mHandle, TheType);
            IPort TheReturnValue = AccessoriConverter.Convert_accessori_port_h_TO_IPort(TheReturnValuePointer);
            // Conversion either yields the original managed port, for a local PortStub handle, or
            // makes a PortProxy that adds its own reference. In both cases the reference returned
            // by get_port is dropped here.
            CWrapper.accessori_port__remove_ref(TheReturnValuePointer);
            return TheReturnValue;
        }

        public void Subscribe(int eventId, IEventClient client)
        {
            int TheEventId = AccessoriConverter.Convert_int_TO_accessori__int_t(eventId);

            // Follows the same reference pattern as SetEpc: the reference from the client handle's
            // conversion is released right after subscribing.
            IntPtr TheClientPointer = AccessoriConverter.Convert_IEventClient_TO_accessori_event_client_h(client);
            CWrapper.accessori_session_subscribe(this.mHandle, TheEventId, TheClientPointer);
            CWrapper.accessori_event_client__remove_ref(TheClientPointer);
        }

        public void Unsubscribe()
        {
            CWrapper.accessori_session_unsubscribe(this.mHandle);
        }

        public void Close()
        {
            CWrapper.accessori_session_close(this.mHandle);
        }

        // Static methods
        internal static ISession CreateObjFromHandle(IntPtr instance)
        {
            // Lookup, count increments and Dispose all lock the same static dictionary, so they
            // cannot interleave for one handle.
            lock (mProxies)
            {
                Dus.Trace3("Create IResource object for instance: [" + instance.ToString()+ "].");
                ISession TheReturnValue = null;

                // Try to find the incoming reference in the weak references
                if (mProxies.ContainsKey(instance))
                {
                    // Try to get the target object
                    TheReturnValue = mProxies[instance].Target as ISession;
                    // A missing entry and a collected target both lead to a new proxy and a higher
                    // mReferenceCounts value for the handle.
                    if (TheReturnValue != null)
                    {
                        SessionProxy TheReturnValueConst = (SessionProxy) TheReturnValue;
                        // Incremnt the number of references for the object
                        TheReturnValueConst.mObjectReferenceCount++;
                        Dus.Trace3("Existing object re-used, number of references: [" + TheReturnValueConst.mObjectReferenceCount + "].");
                    }
                }

                // If we have a valid object, don't allocate a new one
                if (TheReturnValue == null)
                {
                    // Create a new object and put it in the dictionary
                    TheReturnValue = new SessionProxy(instance);
                    // New objects are initialized by the C++ side with 1 ref count
                    ((SessionProxy) TheReturnValue).mObjectReferenceCount = 1;
                    WeakReference TheReference = new WeakReference(TheReturnValue);
                    mProxies[instance] = TheReference;
                    // Increase the usage count
                    if (mReferenceCounts.ContainsKey(instance))
                    {
                        mReferenceCounts[instance]++;
                    }
                    else
                    {
                        mReferenceCounts[instance] = 1;
                    }
                    
                    Dus.Trace3("New object created, number of objects for this instance: [" + mReferenceCounts[instance] + "].");
                }

                return TheReturnValue;
            }
        }

        /// <summary>
        /// Returns zero for sessions that are not SessionProxy objects, which tells the converter
        /// to make a stub. A proxy's handle is returned with an added reference that the caller
        /// releases.
        /// </summary>
        internal static IntPtr GetHandle(ISession instance)
        {
            IntPtr TheReturnValue = IntPtr.Zero;
            SessionProxy TheProxy = instance as SessionProxy;
            if (TheProxy != null)
            {
                TheReturnValue = TheProxy.mHandle;

                CWrapper.accessori_session__add_ref(TheProxy.mHandle);
            }
            return TheReturnValue;
        }
    }
}
