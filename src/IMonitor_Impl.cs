using System;
using System.Collections.Generic;

using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Accessori
{
	/// <summary>
	/// Client proxy side IMonitor implementation
	/// Forwards the interface functions to the server side implementation throug the native interface.
	/// Client proxies are based on existing handles and should be generated throug IMonitor_CreateObjFromHandle.
	/// </summary>
	internal class MonitorProxy : IMonitor
	{
		public void Dispose()
		{
			Dispose(true);
		}

		~MonitorProxy()
		{
			Dispose(false);
		}


		/// <summary>
		/// Disposes the wrapper when last reference is released.
		/// </summary>
		private void Dispose(bool disposing)
		{
			// Lock on the static map so that creation and teardown of the same handle never
			// interleave.
			lock (mProxies)
			{
				if (disposing)
					mObjectReferenceCount--;
				Dus.Trace3("Dispose called object reference count: " + mObjectReferenceCount + ", for object: " + mHandle.ToString() + ", disposing: " + disposing.ToString() + " , already disposed: " + mDisposed.ToString() + ".");

				// The finalizer never releases anything. It asserts that the proxy was disposed
				// first.
				Dus.Assert(disposing || mDisposed, "IPC object not disposed, destructor was called with IPC references left!");
				// Release needs all three: an explicit Dispose, this proxy's count back at 0, and
				// no earlier release.
				if (disposing && (mObjectReferenceCount == 0) && !mDisposed)
				{
					mDisposed = true;
					// The map entries and the native reference go only when no counted proxy
					// object remains for this handle.
					if (--mReferenceCounts[mHandle] == 0)
					{
						mProxies.Remove(mHandle);
						mReferenceCounts.Remove(mHandle);
						CWrapper.accessori_monitor__remove_ref(mHandle);
					}
				}
			}
		}

		/// <summary>
		/// Creates an object of this type from handle.
		/// Use this function to create a new instance of this type every time you are going to get an handle for a type.
		/// If the object already exists it will return the existing one instead.
		/// </summary>
		internal static IMonitor CreateObjFromHandle(IntPtr instance)
		{
			lock (mProxies)
			{
				Dus.Trace3("Create IResource object for instance: [" + instance.ToString() + "].");
				IMonitor retInstance = null;
				if (mProxies.ContainsKey(instance))
				{
					retInstance = mProxies[instance].Target as IMonitor;
					if (retInstance != null)
					{
						MonitorProxy retProxy = (MonitorProxy)retInstance;
						retProxy.mObjectReferenceCount++;
						Dus.Trace3("Existing object re-used, number of references: [" + retProxy.mObjectReferenceCount + "].");
					}
				}
				if (retInstance == null)
				{
					// A new proxy adds its own native reference in the constructor and starts at
					// one caller reference.
					retInstance = new MonitorProxy(instance) { mObjectReferenceCount = 1 };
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
		/// Use this function when you need an handle for an IMonitor object to iface.
		/// </summary>
		internal static IntPtr GetHandle(IMonitor instance)
		{
			IntPtr retHandle = IntPtr.Zero;
			MonitorProxy retInstance = instance as MonitorProxy;
			if (retInstance != null)
			{
				retHandle = retInstance.mHandle;
				// The caller receives an added native reference that it must release. Null or a
				// non-proxy instance yields IntPtr.Zero.
				CWrapper.accessori_monitor__add_ref(retHandle);
			}
			return retHandle;
		}


		/// <summary>
		/// Calls the confirmed function on the remote interface.
		/// 
		/// Confirms that client can pass synchronization point.
		/// </summary>
		public void Confirmed()
		{
			CWrapper.accessori_monitor_confirmed(mHandle);
		}

		/// <summary>
		/// Keep a list of created proxy objects so we don't need to create new ones every time a method is called.
		/// </summary>
		private static Dictionary<IntPtr, WeakReference> mProxies = new Dictionary<IntPtr, WeakReference>();
		private static Dictionary<IntPtr, int> mReferenceCounts = new Dictionary<IntPtr, int>();


		private int mObjectReferenceCount = 0;
		private IntPtr mHandle;
		private bool mDisposed = false;
		private MonitorProxy(IntPtr instance)
		{
			mHandle = instance;
			CWrapper.accessori_monitor__add_ref(instance);
		}
	}
}
