/*
 * Connects server-side IEventClient objects to native handles and delivers native event
 * notifications to them. CreateHandle reuses a live handle for an object or gives the object a new
 * integer id, stores the object under that id, and constructs a handle whose data is that id.
 * GetObjFromHandle reads the id back from a local handle. OnRelease removes the id mapping and the
 * object's handle entry once the native side releases the handle.
 */
using System;
using System.Collections.Generic;

using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Accessori
{
	internal class EventClientStub
	{

		/// <summary>
		/// IEventClient server delegates constructor needed to one delegate construct callbacks from server implementation
		/// </summary>
		public EventClientStub()
		{
		}

		/// <summary>
		/// Create a server side handle for the specific instance
		/// </summary>
		internal static IntPtr CreateHandle(
			IEventClient serverInstance
			)
		{
			lock (mStubs)
			{
				// A cached handle counts only if try_add_ref returns nonzero on it; otherwise a
				// new handle is built and overwrites the entry.
				if (mStubs.ContainsKey(serverInstance) && CWrapper.accessori_event_client__try_add_ref(mStubs[serverInstance]) != 0)
				{
					return mStubs[serverInstance];
				}
				else
				{
					int newIdRef;
					lock (mReferences)
					{
						// The counter starts at zero, so successive new handles carry ids 0, 1, 2
						// and so on.
						newIdRef = mIEventClientId;
						mIEventClientId += 1;
						mReferences[newIdRef] = serverInstance;
					}
					IntPtr newHandle = CWrapper.accessori_event_client__construct(callbackDelegates, new IntPtr(newIdRef), TargetCommLibType.COMM_LIB_TYPE__LOCAL, onReleaseDelegate);
					mStubs[serverInstance] = newHandle;
					return newHandle;
				}
			}
		}

		/// <summary>
		/// Unwrap an object back to an instance
		/// </summary>
		internal static IEventClient GetObjFromHandle(IntPtr serverInstance)
		{
			IEventClient retInstance = null;
			lock (mReferences)
			{
				// A handle not reported as local yields null, because only local handles carry an
				// id issued here.
				if (CWrapper.accessori_event_client__is_local(serverInstance, TargetCommLibType.COMM_LIB_TYPE__LOCAL) != 0)
				{
					retInstance = mReferences[CWrapper.accessori_event_client__data(serverInstance).ToInt32()];
				}
			}
			return retInstance;
		}


		private static Dictionary<int, IEventClient> mReferences = new Dictionary<int, IEventClient>();
		private static IntPtr mHandle;
		private static int mIEventClientId;
		private static Dictionary<IEventClient, IntPtr> mStubs = new Dictionary<IEventClient, IntPtr>();

		internal static IntPtr Handle { get => mHandle; set => mHandle = value; }

		/// <summary>
		/// Keeping the release delegate in a static field keeps it reachable while native code
		/// holds it.
		/// </summary>
		private static IEventClient_OnReleaseDelegate onReleaseDelegate = OnRelease;
		internal static void OnRelease(IntPtr serverInstance)
		{
			Int32 instanceId;
			IEventClient instance;

			IntPtr data = CWrapper.accessori_event_client__data(serverInstance);
			instanceId = data.ToInt32();
			lock (mReferences)
			{
				instance = EventClientStub.mReferences[instanceId];
				EventClientStub.mReferences.Remove(instanceId);
			}
			// This lock is taken only after mReferences is released, avoiding the nested order
			// CreateHandle uses.
			lock (mStubs)
			{
				// Check that this is the current stub for the instance
				// Needed when removed stub is readded with another handle
				if (mStubs.ContainsKey(instance) && mStubs[instance] == serverInstance)
				{
					mStubs.Remove(instance);
				}
			}
		}

		private static IEventClientDelegates callbackDelegates = new IEventClientDelegates(EventClientStub.EventNotify);

		#region Interface function server side forwards

		internal static void EventNotify(
			IntPtr instance, 
			IntPtr eventMessage)
		{
			// The native message handle is converted to an IMessage before the call reaches the
			// server object.
			GetObjFromHandle(instance).EventNotify(AccessoriConverter.Convert_accessori_message_h_TO_IMessage(eventMessage));
		}

		#endregion

	}

	/// <summary>
	/// Holds the single callback delegate passed to the native construct call.
	/// </summary>
	internal struct IEventClientDelegates
	{
		private IEventClient_EventNotifyDelegate EventNotify;
		internal IEventClientDelegates(
			 IEventClient_EventNotifyDelegate eventNotify)
		{
			EventNotify = eventNotify;
		}
	}
}
