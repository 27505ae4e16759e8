using System;
using System.Collections.Generic;

using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Accessori
{
	/// <summary>
	/// Client proxy side IEpc implementation
	/// Forwards the interface functions to the server side implementation throug the native interface.
	/// Client proxies are based on existing handles and should be generated throug IEpc_CreateObjFromHandle.
	/// </summary>
	internal class EpcProxy : IEpc
	{
		public void Dispose()
		{
			Dispose(true);
		}

		~EpcProxy()
		{
			Dispose(false);
		}


		/// <summary>
		/// Disposes the wrapper when last reference is released.
		/// </summary>
		private void Dispose(bool disposing)
		{
			// The static lock guards both dictionaries and each proxy's count, so
			// CreateObjFromHandle cannot re-use a handle while it is being torn down here.
			lock (mProxies)
			{
				if (disposing)
					mObjectReferenceCount--;
				Dus.Trace3("Dispose called object reference count: " + mObjectReferenceCount + ", for object: " + mHandle.ToString() + ", disposing: " + disposing.ToString() + " , already disposed: " + mDisposed.ToString() + ".");

				// The finalizer path changes no count and never releases the native reference. It
				// only asserts that Dispose already finished.
				Dus.Assert(disposing || mDisposed, "IPC object not disposed, destructor was called with IPC references left!");
				// Example: two CreateObjFromHandle calls for one handle give count 2. The first
				// Dispose leaves 1, and the second reaches 0 and releases. Further calls go
				// negative, and mDisposed makes them no-ops.
				if (disposing && (mObjectReferenceCount == 0) && !mDisposed)
				{
					mDisposed = true;
					if (--mReferenceCounts[mHandle] == 0)
					{
						mProxies.Remove(mHandle);
						mReferenceCounts.Remove(mHandle);
						CWrapper.accessori_epc__remove_ref(mHandle);
					}
				}
			}
		}

		/// <summary>
		/// Creates an object of this type from handle.
		/// Use this function to create a new instance of this type every time you are going to get an handle for a type.
		/// If the object already exists it will return the existing one instead.
		/// </summary>
		internal static IEpc CreateObjFromHandle(IntPtr instance)
		{
			lock (mProxies)
			{
				Dus.Trace3("Create IResource object for instance: [" + instance.ToString() + "].");
				IEpc retInstance = null;
				// Entries are weak, so a collected proxy falls through to creating a new one.
				if (mProxies.ContainsKey(instance))
				{
					retInstance = mProxies[instance].Target as IEpc;
					if (retInstance != null)
					{
						EpcProxy retProxy = (EpcProxy)retInstance;
						retProxy.mObjectReferenceCount++;
						Dus.Trace3("Existing object re-used, number of references: [" + retProxy.mObjectReferenceCount + "].");
					}
				}
				if (retInstance == null)
				{
					// The constructor already took one native reference. The count of 1 stands for
					// this caller's Dispose.
					retInstance = new EpcProxy(instance) { mObjectReferenceCount = 1 };
					WeakReference weakRef = new WeakReference(retInstance);
					mProxies[instance] = weakRef;
					if (mReferenceCounts.ContainsKey(instance))
						mReferenceCounts[instance]++;
					else
						mReferenceCounts[instance] = 1;
					Dus.Trace3("New object created, number of objects for this instance: [" + mReferenceCounts[instance] + "].");

				}
				return retInstance;
			}
		}

		/// <summary>
		/// Generates an handle from instance.
		/// Use this function when you need an handle for an IEpc object to iface.
		/// </summary>
		internal static IntPtr GetHandle(IEpc instance)
		{
			IntPtr retHandle = IntPtr.Zero;
			EpcProxy retInstance = instance as EpcProxy;
			if (retInstance != null)
			{
				retHandle = retInstance.mHandle;
				// The caller owns the added reference. Null or a non-proxy instance gives
				// IntPtr.Zero and adds nothing.
				CWrapper.accessori_epc__add_ref(retHandle);
			}
			return retHandle;
		}


		/// <summary>
		/// Calls the connect sequence complete function on the remote interface.
		/// 
		/// Raised when the connection has been successfully established.
		/// </summary>
		public void ConnectSequenceComplete()
		{
			CWrapper.accessori_epc_connect_sequence_complete(mHandle);
		}

		/// <summary>
		/// Calls the disconnect sequence complete function on the remote interface.
		/// 
		/// Raised when the disconnection server-side is done.
		/// </summary>
		public void DisconnectSequenceComplete()
		{
			CWrapper.accessori_epc_disconnect_sequence_complete(mHandle);
		}

		/// <summary>
		/// Calls the connection error function on the remote interface.
		/// 
		/// Raised when the connection has been severed server-side.
		/// </summary>
		public void ConnectionError()
		{
			CWrapper.accessori_epc_connection_error(mHandle);
		}

		/// <summary>
		/// Keep a list of created proxy objects so we don't need to create new ones every time a method is called.
		/// </summary>
		private static Dictionary<IntPtr, WeakReference> mProxies = new Dictionary<IntPtr, WeakReference>();
		private static Dictionary<IntPtr, int> mReferenceCounts = new Dictionary<IntPtr, int>();


		private int mObjectReferenceCount = 0;
		private IntPtr mHandle;
		private bool mDisposed = false;
		private EpcProxy(IntPtr instance)
		{
			mHandle = instance;
			CWrapper.accessori_epc__add_ref(instance);
		}
	}
}
