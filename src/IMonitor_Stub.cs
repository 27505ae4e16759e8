/*
 * Links server-side IMonitor objects to native handles and forwards the native confirm callback to
 * them. CreateHandle returns a handle it already holds for the object when try_add_ref succeeds;
 * otherwise it assigns a fresh integer id, records the object under it, and constructs a handle
 * carrying that id. GetObjFromHandle maps a local handle back to its object. OnRelease forgets the
 * id and the handle entry when the native side releases the handle.
 */
using System;
using System.Collections.Generic;

using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Accessori
{
	internal class MonitorStub
	{

		/// <summary>
		/// IMonitor server delegates constructor needed to one delegate construct callbacks from server implementation
		/// </summary>
		public MonitorStub()
		{
		}

		/// <summary>
		/// Create a server side handle for the specific instance
		/// </summary>
		internal static IntPtr CreateHandle(
			IMonitor serverInstance
			)
		{
			lock (mStubs)
			{
				// A nonzero try_add_ref result means the held handle accepted another reference
				// and can be returned.
				if (mStubs.ContainsKey(serverInstance) && CWrapper.accessori_monitor__try_add_ref(mStubs[serverInstance]) != 0)
				{
					return mStubs[serverInstance];
				}
				else
				{
					int newIdRef;
					lock (mReferences)
					{
						// Ids start at zero and increase by one per new handle.
						newIdRef = mIMonitorId;
						mIMonitorId += 1;
						mReferences[newIdRef] = serverInstance;
					}
					IntPtr newHandle = CWrapper.accessori_monitor__construct(callbackDelegates, new IntPtr(newIdRef), TargetCommLibType.COMM_LIB_TYPE__LOCAL, onReleaseDelegate);
					mStubs[serverInstance] = newHandle;
					return newHandle;
				}
			}
		}

		/// <summary>
		/// Unwrap an object back to an instance
		/// </summary>
		internal static IMonitor GetObjFromHandle(IntPtr serverInstance)
		{
			IMonitor retInstance = null;
			lock (mReferences)
			{
				// Handles not reported as local get null here, since only local handles hold an id
				// from mReferences.
				if (CWrapper.accessori_monitor__is_local(serverInstance, TargetCommLibType.COMM_LIB_TYPE__LOCAL) != 0)
				{
					retInstance = mReferences[CWrapper.accessori_monitor__data(serverInstance).ToInt32()];
				}
			}
			return retInstance;
		}


		private static Dictionary<int, IMonitor> mReferences = new Dictionary<int, IMonitor>();
		private static IntPtr mHandle;
		private static int mIMonitorId;
		private static Dictionary<IMonitor, IntPtr> mStubs = new Dictionary<IMonitor, IntPtr>();

		internal static IntPtr Handle { get => mHandle; set => mHandle = value; }

		/// <summary>
		/// The static field keeps the release delegate reachable while native code may still invoke
		/// it.
		/// </summary>
		private static IMonitor_OnReleaseDelegate onReleaseDelegate = OnRelease;
		internal static void OnRelease(IntPtr serverInstance)
		{
			Int32 instanceId;
			IMonitor instance;

			IntPtr data = CWrapper.accessori_monitor__data(serverInstance);
			instanceId = data.ToInt32();
			lock (mReferences)
			{
				instance = MonitorStub.mReferences[instanceId];
				MonitorStub.mReferences.Remove(instanceId);
			}
			// mReferences is unlocked before this lock is taken, so the two locks are never held
			// in the reverse order of CreateHandle.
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

		private static IMonitorDelegates callbackDelegates = new IMonitorDelegates(MonitorStub.Confirmed);

		#region Interface function server side forwards

		internal static void Confirmed(
			IntPtr instance)
		{
			// Resolves the handle to its object and calls Confirmed on it.
			GetObjFromHandle(instance).Confirmed();
		}

		#endregion

	}

	internal struct IMonitorDelegates
	{
		private IMonitor_ConfirmedDelegate Confirmed;
		internal IMonitorDelegates(
			 IMonitor_ConfirmedDelegate confirmed)
		{
			Confirmed = confirmed;
		}
	}
}
