using System;
using System.Collections.Generic;

using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Accessori
{
	/// <summary>
	/// Client proxy side ISessionClient implementation
	/// Forwards the interface functions to the server side implementation throug the native interface.
	/// Client proxies are based on existing handles and should be generated throug ISessionClient_CreateObjFromHandle.
	/// </summary>
	internal class SessionClientProxy : ISessionClient
	{
		public void Dispose()
		{
			Dispose(true);
		}

		~SessionClientProxy()
		{
			Dispose(false);
		}


		/// <summary>
		/// Disposes the wrapper when last reference is released.
		/// </summary>
		private void Dispose(bool disposing)
		{
			// Static lock shared by CreateObjFromHandle and Dispose for this type, covering both
			// dictionaries and the per-proxy count.
			lock (mProxies)
			{
				if (disposing)
					mObjectReferenceCount--;
				Dus.Trace3("Dispose called object reference count: " + mObjectReferenceCount + ", for object: " + mHandle.ToString() + ", disposing: " + disposing.ToString() + " , already disposed: " + mDisposed.ToString() + ".");

				// Disposing false means the finalizer is running: no counts change and nothing is
				// released. The assert flags a proxy collected before it was disposed.
				Dus.Assert(disposing || mDisposed, "IPC object not disposed, destructor was called with IPC references left!");
				// Example: three CreateObjFromHandle calls for one handle share one proxy at count
				// 3, and only the third Dispose releases.
				if (disposing && (mObjectReferenceCount == 0) && !mDisposed)
				{
					mDisposed = true;
					if (--mReferenceCounts[mHandle] == 0)
					{
						mProxies.Remove(mHandle);
						mReferenceCounts.Remove(mHandle);
						CWrapper.accessori_session_client__remove_ref(mHandle);
					}
				}
			}
		}

		/// <summary>
		/// Creates an object of this type from handle.
		/// Use this function to create a new instance of this type every time you are going to get an handle for a type.
		/// If the object already exists it will return the existing one instead.
		/// </summary>
		internal static ISessionClient CreateObjFromHandle(IntPtr instance)
		{
			lock (mProxies)
			{
				Dus.Trace3("Create IResource object for instance: [" + instance.ToString() + "].");
				ISessionClient retInstance = null;
				if (mProxies.ContainsKey(instance))
				{
					// Target is null once the proxy was collected. A new proxy is then built and
					// the handle's proxy count rises.
					retInstance = mProxies[instance].Target as ISessionClient;
					if (retInstance != null)
					{
						SessionClientProxy retProxy = (SessionClientProxy)retInstance;
						retProxy.mObjectReferenceCount++;
						Dus.Trace3("Existing object re-used, number of references: [" + retProxy.mObjectReferenceCount + "].");
					}
				}
				if (retInstance == null)
				{
					// The initializer runs after the constructor's add_ref, so the proxy holds one
					// native reference and one caller reference.
					retInstance = new SessionClientProxy(instance) { mObjectReferenceCount = 1 };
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
		/// Use this function when you need an handle for an ISessionClient object to iface.
		/// </summary>
		internal static IntPtr GetHandle(ISessionClient instance)
		{
			IntPtr retHandle = IntPtr.Zero;
			SessionClientProxy retInstance = instance as SessionClientProxy;
			if (retInstance != null)
			{
				retHandle = retInstance.mHandle;
				// The caller must release this added reference. Null or a non-proxy instance
				// returns IntPtr.Zero without touching native counts.
				CWrapper.accessori_session_client__add_ref(retHandle);
			}
			return retHandle;
		}


		/// <summary>
		/// Calls the connected function on the remote interface.
		/// 
		/// Raised to notify that the connection has been successfully established.
		/// </summary>
		public void Connected()
		{
			CWrapper.accessori_session_client_connected(mHandle);
		}

		/// <summary>
		/// Calls the prepare for disconnect function on the remote interface.
		/// 
		/// Raised to notify that the connection is about to disconnect.
		/// </summary>
		public void PrepareForDisconnect(Ixvera.IFace.Accessori.IMonitor disconnectMonitor)
		{
			IntPtr disconnectMonitorMarshal = AccessoriConverter.Convert_IMonitor_TO_accessori_monitor_h(disconnectMonitor);
			CWrapper.accessori_session_client_prepare_for_disconnect(mHandle, disconnectMonitorMarshal);
			// The converted monitor handle is released only after the native call returns, which
			// keeps it valid throughout.
			CWrapper.accessori_monitor__remove_ref(disconnectMonitorMarshal);
		}

		/// <summary>
		/// Calls the prepare for synchronization function on the remote interface.
		/// 
		/// Raised when the client must prepare for synchronization, a sync monitor is PUT to the client.
		/// </summary>
		public void PrepareForSynchronization(Ixvera.IFace.Accessori.IMonitor synchronizeMonitor)
		{
			IntPtr synchronizeMonitorMarshal = AccessoriConverter.Convert_IMonitor_TO_accessori_monitor_h(synchronizeMonitor);
			CWrapper.accessori_session_client_prepare_for_synchronization(mHandle, synchronizeMonitorMarshal);
			// Same order as PrepareForDisconnect: convert, call, then release.
			CWrapper.accessori_monitor__remove_ref(synchronizeMonitorMarshal);
		}

		/// <summary>
		/// Keep a list of created proxy objects so we don't need to create new ones every time a method is called.
		/// </summary>
		private static Dictionary<IntPtr, WeakReference> mProxies = new Dictionary<IntPtr, WeakReference>();
		private static Dictionary<IntPtr, int> mReferenceCounts = new Dictionary<IntPtr, int>();


		private int mObjectReferenceCount = 0;
		private IntPtr mHandle;
		private bool mDisposed = false;
		private SessionClientProxy(IntPtr instance)
		{
			mHandle = instance;
			CWrapper.accessori_session_client__add_ref(instance);
		}
	}
}
