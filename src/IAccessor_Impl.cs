/*
 * Managed proxy for a native accessor handle: CreateObjFromHandle hands out one shared
 * AccessorProxy per live handle and counts each hand-out, and every Dispose() call gives one back.
 * Two static maps, both guarded by locking mProxies, track the proxy for each handle and how many
 * proxy objects were made for it. The native reference taken in the constructor is dropped only
 * when both counts reach zero. OpenSession forwards through CWrapper, converting its arguments to
 * handles and releasing the extra references that conversion adds.
 */
namespace Ixvera.IFace.Accessori
{
    using System;
    using System.Collections.Generic;

	using Ixvera.Proglibs.Dus;

    internal class AccessorProxy : IAccessor, IDisposable
    {
        /// <summary>
        /// The references are weak so an undisposed proxy can still be collected; a later lookup
        /// that finds a dead target creates a fresh proxy for the same handle.
        /// </summary>
        private static Dictionary<IntPtr, WeakReference> mProxies = new Dictionary<IntPtr,WeakReference>();
        /// <summary>
        /// Counts the proxy objects created for each handle; only a proxy's last Dispose() lowers
        /// this count.
        /// </summary>
        private static Dictionary<IntPtr, int> mReferenceCounts = new Dictionary<IntPtr,int>();

        /// <summary>
        /// Number of CreateObjFromHandle results pointing at this proxy that have not yet been
        /// disposed.
        /// </summary>
        private int mObjectReferenceCount;
        private IntPtr mHandle;
        private bool mDisposed;

        // Constructor, destructor and dispose
        private AccessorProxy(IntPtr instance)
        {
            this.mHandle = instance;
            CWrapper.accessori_accessor__add_ref(instance);
        }

        ~AccessorProxy()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Example: two CreateObjFromHandle calls share one proxy, so the count is 2. The first
        /// Dispose() leaves 1 and does nothing else. The second reaches 0, lowers
        /// mReferenceCounts[handle] from 1 to 0, removes both entries and calls remove_ref. The
        /// finalizer path changes no counts.
        /// </summary>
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
                        CWrapper.accessori_accessor__remove_ref(this.mHandle);
                    }
                }
            }
        }
        //Methods
        public ISession OpenSession(ISessionClient client, string clientName)
        {
            IntPtr TheClientPointer = AccessoriConverter.Convert_ISessionClient_TO_accessori_session_client_h(client);

            IntPtr TheClientNamePointer = AccessoriConverter.Convert_string_TO_accessori__string_h(clientName);

            IntPtr TheReturnValuePointer = CWrapper.accessori_accessor_open_session(this.mHandle, TheClientPointer, TheClientNamePointer);
            // Drops the reference that the client conversion added, whether to a proxy's handle or
            // to a stub handle.
            CWrapper.accessori_session_client__remove_ref(TheClientPointer);
            CWrapper.accessori_string__destruct(TheClientNamePointer);
            // If the returned handle belongs to a local SessionStub, the original managed session
            // comes back; otherwise a SessionProxy is made, which holds its own reference, so the
            // call's reference is released next.
            ISession TheReturnValue = AccessoriConverter.Convert_accessori_session_h_TO_ISession(TheReturnValuePointer);
            CWrapper.accessori_session__remove_ref(TheReturnValuePointer);
            return TheReturnValue;
        }

        // Static methods
        internal static IAccessor CreateObjFromHandle(IntPtr instance)
        {
            // This method shares its lock with Dispose, so lookup, count increments and disposal
            // never interleave.
            lock (mProxies)
            {
                Dus.Trace3("Create IResource object for instance: [" + instance.ToString()+ "].");
                IAccessor TheReturnValue = null;

                // Try to find the incoming reference in the weak references
                if (mProxies.ContainsKey(instance))
                {
                    // Try to get the target object
                    TheReturnValue = mProxies[instance].Target as IAccessor;
                    // A null here means either no entry or a collected target, and both cases fall
                    // through to creating a new proxy.
                    if (TheReturnValue != null)
                    {
                        AccessorProxy TheReturnValueConst = (AccessorProxy) TheReturnValue;
                        // Incremnt the number of references for the object
                        TheReturnValueConst.mObjectReferenceCount++;
                        Dus.Trace3("Existing object re-used, number of references: [" + TheReturnValueConst.mObjectReferenceCount + "].");
                    }
                }

                // If we have a valid object, don't allocate a new one
                if (TheReturnValue == null)
                {
                    // Create a new object and put it in the dictionary
                    TheReturnValue = new AccessorProxy(instance);
                    // New objects are initialized by the C++ side with 1 ref count
                    ((AccessorProxy) TheReturnValue).mObjectReferenceCount = 1;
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
        /// Returns zero for any IAccessor that is not an AccessorProxy, which tells the converter
        /// to build a stub instead. For a proxy, it adds a native reference that the caller must
        /// drop after use.
        /// </summary>
        internal static IntPtr GetHandle(IAccessor instance)
        {
            IntPtr TheReturnValue = IntPtr.Zero;
            AccessorProxy TheProxy = instance as AccessorProxy;
            if (TheProxy != null)
            {
                TheReturnValue = TheProxy.mHandle;

                CWrapper.accessori_accessor__add_ref(TheProxy.mHandle);
            }
            return TheReturnValue;
        }
    }
}
