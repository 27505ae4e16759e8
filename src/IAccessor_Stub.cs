/*
 * Exposes a managed IAccessor to native code. CreateHandle registers the instance under an integer
 * ID and builds a native handle that carries that ID and the callback delegates. GetObjFromHandle
 * maps a local handle back to the instance, and OnRelease forgets the instance when the native
 * side releases the handle. Native calls to OpenSession arrive through the static OpenSession
 * callback.
 */
namespace Ixvera.IFace.Accessori
{
    using System;
    using System.Collections.Generic;

    using Ixvera.Proglibs.Dus;

    /// <summary>
    /// Structs lay out their fields in declaration order by default, so this field order is the
    /// order in which the callbacks reach the construct call.
    /// </summary>
    internal struct IAccessorDelegates
    {
        // Method definitions
        private IAccessor_OpenSessionDelegate OpenSession;

        // Constructor for all delegates
        internal IAccessorDelegates(IAccessor_OpenSessionDelegate openSession)
        {
            this.OpenSession = openSession;
        }
    }

    internal class AccessorStub
    {
        /// <summary>
        /// Incremented for every new stub handle; the current value becomes that handle's data
        /// value.
        /// </summary>
        private static int mIAccessorId;
        private static Dictionary<int, IAccessor> mReferences = new Dictionary<int, IAccessor>();
        private static Dictionary<IAccessor, IntPtr> mStubs = new Dictionary<IAccessor, IntPtr>();
        /// <summary>
        /// These delegates are held in static fields so they stay reachable for the lifetime of the
        /// type.
        /// </summary>
        private static IAccessor_OnReleaseDelegate onReleaseDelegate = new IAccessor_OnReleaseDelegate(OnRelease);
        private static IAccessorDelegates callbackDelegates = new IAccessorDelegates(
            new IAccessor_OpenSessionDelegate(OpenSession));

        private static IntPtr mHandle;

        // Create a handle of a stub which needs to be sent to the client (passed as input or return value)
        internal static IntPtr CreateHandle(IAccessor serverInstance)
        {
            lock (mStubs)
            {
                // An existing handle is reused only if try_add_ref returns non-zero; otherwise a
                // new ID and handle are made, and they replace the old mStubs entry.
                IntPtr TheReturnValue;
                // Try to find the incoming reference in the existing stubs
                if (mStubs.ContainsKey(serverInstance) && CWrapper.accessori_accessor__try_add_ref(mStubs[serverInstance]) != 0)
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
                        TheInternalId = mIAccessorId++;
                        mReferences[TheInternalId] = serverInstance;
                    }
                    // Create the value for the C-wrapper
                    TheReturnValue = CWrapper.accessori_accessor__construct(callbackDelegates, new IntPtr(TheInternalId), 
                        TargetCommLibType.COMM_LIB_TYPE__LOCAL, onReleaseDelegate);
                    mStubs[serverInstance] = TheReturnValue;
                }
                return TheReturnValue;
            }
        }

        // Convert the incoming handle to an instance of the managed object
        internal static IAccessor GetObjFromHandle(IntPtr serverInstance)
        {
            IAccessor TheReturnValue = null;
            lock (mReferences)
            {
                // A handle for which is_local returns zero gives null, which lets the converters
                // fall back to a proxy.
                if (CWrapper.accessori_accessor__is_local(serverInstance, TargetCommLibType.COMM_LIB_TYPE__LOCAL) != 0)
                {
                    TheReturnValue = mReferences[CWrapper.accessori_accessor__data(serverInstance).ToInt32()];
                }
            }
            return TheReturnValue;
        }
        /// <summary>
        /// Holds the handle stored by AccessorConnector.RegisterServer, whose reference
        /// UnregisterServer removes.
        /// </summary>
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
            int TheInternalId = CWrapper.accessori_accessor__data(serverInstance).ToInt32();
            
            // Delete the entry from both maps
            IAccessor TheManagedInstance;
            lock (mReferences)
            {
                TheManagedInstance = mReferences[TheInternalId];
                mReferences.Remove(TheInternalId);
            }
            lock (mStubs)
            {
                // The mStubs entry may already point at a newer handle, made after try_add_ref
                // failed. The entry is removed only when it still maps to the handle being
                // released.
                if (mStubs.ContainsKey(TheManagedInstance) && mStubs[TheManagedInstance] == serverInstance)
                {
                    mStubs.Remove(TheManagedInstance);
                }
            }
        }

        internal static IntPtr OpenSession(IntPtr instance, IntPtr client, IntPtr clientName)
        {
            IAccessor TheServerInstance = GetObjFromHandle(instance);
            ISessionClient TheClient = AccessoriConverter.Convert_accessori_session_client_h_TO_ISessionClient(client);

            string TheClientName = AccessoriConverter.Convert_accessori__string_h_TO_string(clientName);
            
            // The returned session is converted into a handle that already carries a reference for
            // the native caller.
            return AccessoriConverter.Convert_ISession_TO_accessori_session_h(TheServerInstance.OpenSession(TheClient, TheClientName));
        }
    }
}
