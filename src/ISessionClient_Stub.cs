/*
 * Exposes C# ISessionClient objects to native code as native stubs. CreateHandle stores each
 * object under a new integer id and builds a native stub whose data pointer is that id, together
 * with a table of callbacks. When native code invokes Connected, PrepareForDisconnect or
 * PrepareForSynchronization, the id is read back to find the C# object, and monitor handles are
 * converted to IMonitor on the way. OnRelease removes the id entry and, if it is still current,
 * the object's stub mapping.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System;
namespace Ixvera
{
    namespace IFace
    {
        namespace Accessori
        {
            /// <summary>
            /// All state is static, so every session client in the process shares one id counter
            /// and one pair of dictionaries.
            /// </summary>
            class SessionClientStub
            {
                /// <summary>
                /// Next id to hand out: the first stub gets 0, the next gets 1, and so on.
                /// </summary>
                private static int mISessionClientId = 0;
                /// <summary>
                /// Id to C# client, consulted on every native callback.
                /// </summary>
                private static Dictionary<int, ISessionClient> mReferences = new Dictionary<int, ISessionClient>();
                /// <summary>
                /// C# client to its current native stub, which lets repeated CreateHandle calls
                /// share a stub while it is alive.
                /// </summary>
                private static Dictionary<ISessionClient, IntPtr> mStubs = new Dictionary<ISessionClient, IntPtr>();

                private static IntPtr mHandle = IntPtr.Zero;
                /// <summary>
                /// Kept in static fields so that native code never calls a delegate that has
                /// already been collected.
                /// </summary>
                private static ISessionClient_OnReleaseDelegate onReleaseDelegate = new ISessionClient_OnReleaseDelegate(OnRelease);
                private static ISessionClientDelegates callbackDelegates = new ISessionClientDelegates(
                    new ISessionClient_ConnectedDelegate(Connected),
                    new ISessionClient_PrepareForDisconnectDelegate(PrepareForDisconnect),
                    new ISessionClient_PrepareForSynchronizationDelegate(PrepareForSynchronization));


                // C to Csharp redirection functions

                internal static IntPtr CreateHandle(ISessionClient serverInstance)
                {
                    // mReferences is locked inside this lock, so assigning the id and recording
                    // the stub happen as one step.
                    lock (mStubs)
                    {
                        IntPtr stubInstance;

                        // try_add_ref returning zero means the stored stub can no longer be
                        // reused, so a fresh stub and id are created instead.
                        if (mStubs.ContainsKey(serverInstance)
                            && CWrapper.accessori_session_client__try_add_ref(mStubs[serverInstance]) != 0)
                        {
                            stubInstance = mStubs[serverInstance];

                        }
                        else
                        {
                            int instance;

                            lock (mReferences)
                            {
                                instance = mISessionClientId;
                                mISessionClientId++;
                                mReferences[instance] = serverInstance;
                            }

                            // The id is cast to IntPtr and stored as the native object's data,
                            // which GetObjFromHandle and OnRelease later turn back into an int.
                            stubInstance = CWrapper.accessori_session_client__construct(
                                callbackDelegates, 
                                (IntPtr)instance, 
                                TargetCommLibType.COMM_LIB_TYPE__LOCAL, 
                                onReleaseDelegate);

                            // Replaces any older stub entry for this client; OnRelease checks for
                            // this before it removes a mapping.
                            mStubs[serverInstance] = stubInstance;

                        }

                        return stubInstance;
                    }
                }

                internal static ISessionClient GetObjFromHandle(IntPtr serverInstance)
                {
                    ISessionClient serverIns = null;
                    lock (mReferences)
                    {
                        // Only local stubs hold one of these ids as their data; any other handle
                        // leaves the result null.
                        if (CWrapper.accessori_session_client__is_local(serverInstance, TargetCommLibType.COMM_LIB_TYPE__LOCAL) != 0)
                        {
                            int instance = CWrapper.accessori_session_client__data(serverInstance).ToInt32();
                            serverIns = mReferences[instance];
                        }

                    }

                    return serverIns;
                }

                /// <summary>
                /// Static get/set for one handle shared by the whole class, separate from the
                /// per-client stubs in mStubs.
                /// </summary>
                internal static IntPtr Handle
                {
                    set { mHandle = value; }
                    get { return mHandle; }
                }

                /// <summary>
                /// Called by native code when a stub is released. The mapping is removed only if it
                /// still points at this handle, because a newer stub may have replaced it.
                /// </summary>
                internal static void OnRelease(IntPtr serverInstance)
                {
                    IntPtr dataPtr = CWrapper.accessori_session_client__data(serverInstance);
                    int instance = dataPtr.ToInt32();

                    ISessionClient csharpInstance;

                    lock (mReferences)
                    {
                        csharpInstance = mReferences[instance];
                        mReferences.Remove(instance);
                    }

                    lock (mStubs)
                    {
                        if (mStubs.ContainsKey(csharpInstance) && mStubs[csharpInstance] == serverInstance)
                        {
                            mStubs.Remove(csharpInstance);
                        }
                    }
                }

                internal static void Connected(IntPtr instance)
                {
                    // The C# client is looked up from the stub's id before the call is forwarded.
                    GetObjFromHandle(instance).Connected();
                }

                internal static void PrepareForDisconnect(IntPtr instance, IntPtr disconnectMonitor)
                {
                    ISessionClient serverIns = GetObjFromHandle(instance);
                    // The native monitor handle is converted to an IMonitor before the client sees
                    // it.
                    serverIns.PrepareForDisconnect(AccessoriConverter.Convert_accessori_monitor_h_TO_IMonitor(disconnectMonitor));
                }

                internal static void PrepareForSynchronization(IntPtr instance, IntPtr synchronizeMonitor)
                {
                    ISessionClient serverIns = GetObjFromHandle(instance);
                    serverIns.PrepareForSynchronization(AccessoriConverter.Convert_accessori_monitor_h_TO_IMonitor(synchronizeMonitor));
                }
            }

            /// <summary>
            /// Sequential layout keeps the three delegates in their declared order, which is the
            /// layout of the callback table passed to the construct call.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            struct ISessionClientDelegates
            {
                private ISessionClient_ConnectedDelegate Connected;
                private ISessionClient_PrepareForDisconnectDelegate PrepareForDisconnect;
                private ISessionClient_PrepareForSynchronizationDelegate PrepareForSynchronization;

                internal ISessionClientDelegates(ISessionClient_ConnectedDelegate connected,
                    ISessionClient_PrepareForDisconnectDelegate prepareForDisconnect,
                    ISessionClient_PrepareForSynchronizationDelegate prepareForSynchronization)
                {
                    this.Connected = connected;
                    this.PrepareForDisconnect = prepareForDisconnect;
                    this.PrepareForSynchronization = prepareForSynchronization;
                }
            }
        }
    }
}
