/*
 * Maps server-side IEpc objects to native handles and routes native callbacks back to those
 * objects. CreateHandle gives each object an integer id, stores the object under that id in
 * mReferences, and passes the id as the handle's data to the native construct call, together with
 * callbackDelegates and the release callback. Incoming calls turn a handle back into its object
 * through GetObjFromHandle. OnRelease drops both mappings when the native side releases the
 * handle.
 */
using System;
using System.Collections.Generic;

using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Accessori
{
	internal class EpcStub
	{

		/// <summary>
		/// IEpc server delegates constructor needed to one delegate construct callbacks from server implementation
		/// </summary>
		public EpcStub()
		{
		}

		/// <summary>
		/// Create a server side handle for the specific instance
		/// </summary>
		internal static IntPtr CreateHandle(
			IEpc serverInstance
			)
		{
			lock (mStubs)
			{
				// An existing handle is reused only if try_add_ref returns nonzero on it;
				// otherwise a newly constructed handle replaces it in mStubs.
				if (mStubs.ContainsKey(serverInstance) && CWrapper.accessori_epc__try_add_ref(mStubs[serverInstance]) != 0)
				{
					return mStubs[serverInstance];
				}
				else
				{
					int newIdRef;
					lock (mReferences)
					{
						// Ids come from a counter that starts at zero and grows by one per
						// constructed handle, so the first handle carries data 0 and the next
						// carries 1.
						newIdRef = mIEpcId;
						mIEpcId += 1;
						mReferences[newIdRef] = serverInstance;
					}
					IntPtr newHandle = CWrapper.accessori_epc__construct(callbackDelegates, new IntPtr(newIdRef), TargetCommLibType.COMM_LIB_TYPE__LOCAL, onReleaseDelegate);
					mStubs[serverInstance] = newHandle;
					return newHandle;
				}
			}
		}

		/// <summary>
		/// Unwrap an object back to an instance
		/// </summary>
		internal static IEpc GetObjFromHandle(IntPtr serverInstance)
		{
			IEpc retInstance = null;
			lock (mReferences)
			{
				// Only handles the native side reports as local carry an id from this class; for
				// any other handle the method returns null.
				if (CWrapper.accessori_epc__is_local(serverInstance, TargetCommLibType.COMM_LIB_TYPE__LOCAL) != 0)
				{
					retInstance = mReferences[CWrapper.accessori_epc__data(serverInstance).ToInt32()];
				}
			}
			return retInstance;
		}


		private static Dictionary<int, IEpc> mReferences = new Dictionary<int, IEpc>();
		private static IntPtr mHandle;
		private static int mIEpcId;
		private static Dictionary<IEpc, IntPtr> mStubs = new Dictionary<IEpc, IntPtr>();

		internal static IntPtr Handle { get => mHandle; set => mHandle = value; }

		/// <summary>
		/// Static fields hold this delegate and callbackDelegates, so they stay reachable for as
		/// long as native code may call them.
		/// </summary>
		private static IEpc_OnReleaseDelegate onReleaseDelegate = OnRelease;
		internal static void OnRelease(IntPtr serverInstance)
		{
			Int32 instanceId;
			IEpc instance;

			IntPtr data = CWrapper.accessori_epc__data(serverInstance);
			instanceId = data.ToInt32();
			lock (mReferences)
			{
				instance = EpcStub.mReferences[instanceId];
				EpcStub.mReferences.Remove(instanceId);
			}
			// The mReferences lock is released before mStubs is locked, so this method never holds
			// the two locks in the reverse order of CreateHandle.
			lock (mStubs)
			{
				// Check that this is the current stub for the instance
				// Needed when removed stub is readded with another handle
				if (mStubs.ContainsKey(instance) && mStubs[instance] == serverInstance)
				{
					// Example: if try_add_ref failed on handle A for object X and CreateHandle
					// stored handle B, the later release of A leaves X mapped to B.
					mStubs.Remove(instance);
				}
			}
		}

		private static IEpcDelegates callbackDelegates = new IEpcDelegates(EpcStub.ConnectSequenceComplete, EpcStub.DisconnectSequenceComplete, EpcStub.ConnectionError);

		#region Interface function server side forwards

		/// <summary>
		/// Each forward resolves the handle to its object and calls the method of the same name on
		/// it.
		/// </summary>
		internal static void ConnectSequenceComplete(
			IntPtr instance)
		{
			GetObjFromHandle(instance).ConnectSequenceComplete();
		}

		internal static void DisconnectSequenceComplete(
			IntPtr instance)
		{
			GetObjFromHandle(instance).DisconnectSequenceComplete();
		}

		internal static void ConnectionError(
			IntPtr instance)
		{
			GetObjFromHandle(instance).ConnectionError();
		}

		#endregion

	}

	/// <summary>
	/// Bundles the callback delegates that CreateHandle passes to the native construct call.
	/// </summary>
	internal struct IEpcDelegates
	{
		private IEpc_ConnectSequenceCompleteDelegate ConnectSequenceComplete;
		private IEpc_DisconnectSequenceCompleteDelegate DisconnectSequenceComplete;
		private IEpc_ConnectionErrorDelegate ConnectionError;
		internal IEpcDelegates(
			 IEpc_ConnectSequenceCompleteDelegate connectSequenceComplete, 
			IEpc_DisconnectSequenceCompleteDelegate disconnectSequenceComplete, 
			IEpc_ConnectionErrorDelegate connectionError)
		{
			ConnectSequenceComplete = connectSequenceComplete;
			DisconnectSequenceComplete = disconnectSequenceComplete;
			ConnectionError = connectionError;
		}
	}
}
