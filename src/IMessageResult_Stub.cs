/*
 * Exposes C# IMessageResult objects to native code as native stubs. CreateHandle gives each object
 * an integer id, stores the object under that id and builds a native stub that carries the id as
 * its data pointer. The static callbacks read the id back through GetObjFromHandle and forward
 * ReplyReceived and MessageFailed to the C# object. When native code releases a stub, OnRelease
 * removes the id entry and, if it is still current, the object's stub mapping.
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

            //Store the C# object in a static dictionary, along with unique instance Id
            class MessageResultStub
            {
                /// <summary>
                /// Next id to hand out; ids start at 0 and grow by one for each new stub.
                /// </summary>
                private static int mIMessageResultId = 0;
                /// <summary>
                /// Id to C# object, read by the native callbacks.
                /// </summary>
                private static Dictionary<int, IMessageResult> mReferences = new Dictionary<int, IMessageResult>();
                /// <summary>
                /// C# object to its current native stub, so repeated CreateHandle calls can reuse
                /// one stub.
                /// </summary>
                private static Dictionary<IMessageResult, IntPtr> mStubs = new Dictionary<IMessageResult, IntPtr>();

                private static IntPtr mHandle = IntPtr.Zero;
                /// <summary>
                /// Kept in static fields so the delegates stay reachable for as long as native code
                /// may call them.
                /// </summary>
                private static IMessageResult_OnReleaseDelegate onReleaseDelegate = new IMessageResult_OnReleaseDelegate(OnRelease);
                private static IMessageResultDelegates callbackDelegates = new IMessageResultDelegates(
                    new IMessageResult_ReplyReceivedDelegate(ReplyReceived),
                    new IMessageResult_MessageFailedDelegate(MessageFailed));


                // C to Csharp redirection functions

                internal static IntPtr CreateHandle(IMessageResult serverInstance)
                {
                    lock (mStubs)
                    {

                        IntPtr stubInstance;

                        // An existing stub is reused only if try_add_ref returns non-zero;
                        // otherwise a new stub with a new id is built, e.g. ids 0, then 1.
                        if (mStubs.ContainsKey(serverInstance)
                            && CWrapper.accessori_message_result__try_add_ref(mStubs[serverInstance]) != 0)
                        {
                            stubInstance = mStubs[serverInstance];

                        }
                        else
                        {
                            int instance;

                            lock (mReferences)
                            {
                                instance = mIMessageResultId;
                                mIMessageResultId++;
                                mReferences[instance] = serverInstance;
                            }

                            // The id travels as the native data pointer and is read back with
                            // ToInt32 in GetObjFromHandle and OnRelease.
                            stubInstance = CWrapper.accessori_message_result__construct(
                                callbackDelegates, 
                                (IntPtr)instance, 
                                TargetCommLibType.COMM_LIB_TYPE__LOCAL, 
                                onReleaseDelegate);

                            mStubs[serverInstance] = stubInstance;
                        }
                        return stubInstance;
                    }
                }

                internal static IMessageResult GetObjFromHandle(IntPtr serverInstance)
                {
                    IMessageResult serverIns = null;
                    lock (mReferences)
                    {
                        // Only local stubs carry an id as their data; for any other handle the
                        // method returns null.
                        if (CWrapper.accessori_message_result__is_local(serverInstance, TargetCommLibType.COMM_LIB_TYPE__LOCAL) != 0)
                        {
                            int instance = CWrapper.accessori_message_result__data(serverInstance).ToInt32();
                            serverIns = mReferences[instance];
                        }

                    }

                    return serverIns;
                }

                internal static IntPtr Handle
                {
                    set { mHandle = value; }
                    get { return mHandle; }
                }

                /// <summary>
                /// Native code calls this when a stub is released. The stub mapping is removed only
                /// if it still points at this handle, because CreateHandle may already have
                /// replaced it with a newer stub.
                /// </summary>
                internal static void OnRelease(IntPtr serverInstance)
                {
                    IntPtr dataPtr = CWrapper.accessori_message_result__data(serverInstance);
                    int instance = dataPtr.ToInt32();

                    IMessageResult csharpInstance;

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

                internal static void ReplyReceived(IntPtr instance, IntPtr reply)
                {
                    IMessageResult serverIns = GetObjFromHandle(instance);
                    // The native reply handle is converted to an IMessage before it is handed to
                    // the C# object.
                    serverIns.ReplyReceived(AccessoriConverter.Convert_accessori_message_h_TO_IMessage(reply));
                }

                internal static void MessageFailed(IntPtr instance)
                {
                    IMessageResult serverIns = GetObjFromHandle(instance);
                    serverIns.MessageFailed();
                }
            }

            /// <summary>
            /// Sequential layout keeps the delegates in their declared order in the callback table
            /// passed to the construct call.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            struct IMessageResultDelegates
            {
                private IMessageResult_ReplyReceivedDelegate ReplyReceived;
                private IMessageResult_MessageFailedDelegate MessageFailed;

                internal IMessageResultDelegates(IMessageResult_ReplyReceivedDelegate replyReceived,
                    IMessageResult_MessageFailedDelegate messageFailed)
                {
                    this.ReplyReceived = replyReceived;
                    this.MessageFailed = messageFailed;
                }
            }
        }
    }
}
