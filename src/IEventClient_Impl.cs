using System;
using System.Collections.Generic;

using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Accessori
{
	/// <summary>
	/// Client proxy side IEventClient implementation
	/// Forwards the interface functions to the server side implementation throug the native interface.
	/// Client proxies are based on existing handles and should be generated throug IEventClient_CreateObjFromHandle.
	/// </summary>
	internal class EventClientProxy : IEventClient
	{
		public void Dispose()
		{
			Dispose(true);
		}

		~EventClientProxy()
		{
			Dispose(false);
		}


		/// <summary>
		/// Disposes the wrapper when last reference is released.
		/// </summary>
		private void Dispose(bool disposing)
		{
			// One lock per proxy class covers the handle maps and every instance count for this
			// type.
			lock (mProxies)
			{
				if (disposing)
					mObjectReferenceCount--;
				Dus.Trace3("Dispose called object reference count: " + mObjectReferenceCount + ", for object: " + mHandle.ToString() + ", disposing: " + disposing.ToString() + " , already disposed: " + mDisposed.ToString() + ".");

				// Finalization only checks that the proxy reached mDisposed. Native references are
				// released solely on the Dispose path.
				Dus.Assert(disposing || mDisposed, "IPC object not disposed, destructor was called with IPC references left!");
				if (disposing && (mObjectReferenceCount == 0) && !mDisposed)
				{
					mDisposed = true;
					// mReferenceCounts counts proxy objects per handle. When it reaches 0, the map
					// entry is removed and the native reference is given back.
					if (--mReferenceCounts[mHandle] == 0)
					{
						mProxies.Remove(mHandle);
						mReferenceCounts.Remove(mHandle);
						CWrapper.accessori_event_client__remove_ref(mHandle);
					}
				}
			}
		}

		/// <summary>
		/// Creates an object of this type from handle.
		/// Use this function to create a new instance of this type every time you are going to get an handle for a type.
		/// If the object already exists it will return the existing one instead.
		/// </summary>
		internal static IEventClient CreateObjFromHandle(IntPtr instance)
		{
			lock (mProxies)
			{
				Dus.Trace3("Create IResource object for instance: [" + instance.ToString() + "].");
				IEventClient retInstance = null;
				// A weak entry whose target was collected is treated like a missing one.
				if (mProxies.ContainsKey(instance))
				{
					retInstance = mProxies[instance].Target as IEventClient;
					if (retInstance != null)
					{
						EventClientProxy retProxy = (EventClientProxy)retInstance;
						// Each returned reference must be matched by one Dispose call. Sharing the
						// proxy means sharing this count.
						retProxy.mObjectReferenceCount++;
						Dus.Trace3("Existing object re-used, number of references: [" + retProxy.mObjectReferenceCount + "].");
					}
				}
				if (retInstance == null)
				{
					retInstance = new EventClientProxy(instance) { mObjectReferenceCount = 1 };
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
		/// Use this function when you need an handle for an IEventClient object to iface.
		/// </summary>
		internal static IntPtr GetHandle(IEventClient instance)
		{
			IntPtr retHandle = IntPtr.Zero;
			EventClientProxy retInstance = instance as EventClientProxy;
			if (retInstance != null)
			{
				retHandle = retInstance.mHandle;
				// The added reference belongs to the caller. IntPtr.Zero comes back for null or
				// for an implementation that is not a proxy.
				CWrapper.accessori_event_client__add_ref(retHandle);
			}
			return retHandle;
		}


		/// <summary>
		/// Calls the event notify function on the remote interface.
		/// 
		/// </summary>
		/// <param name="eventMessage">The event message.
		/// </param>
		public void EventNotify(IMessage eventMessage)
		{
			IntPtr eventMessageMarshal = AccessoriConverter.Convert_IMessage_TO_accessori_message_h(eventMessage);
			CWrapper.accessori_event_client_event_notify(mHandle, eventMessageMarshal);
			// Released only after the native call returns, so the converted message handle stays
			// valid for the whole call.
			CWrapper.accessori_message__remove_ref(eventMessageMarshal);
		}

		/// <summary>
		/// Keep a list of created proxy objects so we don't need to create new ones every time a method is called.
		/// </summary>
		private static Dictionary<IntPtr, WeakReference> mProxies = new Dictionary<IntPtr, WeakReference>();
		private static Dictionary<IntPtr, int> mReferenceCounts = new Dictionary<IntPtr, int>();


		private int mObjectReferenceCount = 0;
		private IntPtr mHandle;
		private bool mDisposed = false;
		private EventClientProxy(IntPtr instance)
		{
			mHandle = instance;
			CWrapper.accessori_event_client__add_ref(instance);
		}
	}
}
