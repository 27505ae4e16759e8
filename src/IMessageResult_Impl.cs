/*
 * Wraps a native message-result handle in a C# IMessageResult so that native objects can be used
 * through the interface. CreateObjFromHandle holds one live proxy per handle through a weak
 * reference and counts how many times that proxy has been handed out. Dispose lowers the count
 * again. When a proxy's count drops to zero, the per-handle count is lowered too. When the
 * per-handle count reaches zero, the handle leaves both dictionaries and its native reference is
 * released. Both static dictionaries are guarded by a lock on mProxies.
 */
using System.Collections.Generic;
using System;
using Ixvera.Proglibs.Dus;
namespace Ixvera
{
    namespace IFace
    {
        namespace Accessori
        {

            //Purpose: To allow a C# IMessageResult proxy to have reference capability.
            //Parameter(s) :
            //Return: None
            class MessageResultProxy : IMessageResult
            {
                /// <summary>
                /// Maps each native handle to a weak reference to its live proxy, so the proxy can
                /// be reused without being kept alive by this map.
                /// </summary>
                private static Dictionary<IntPtr, WeakReference> mProxies = new Dictionary<IntPtr, WeakReference>();
                /// <summary>
                /// Counts the proxy objects created per native handle; the native reference is
                /// dropped only when this count reaches zero.
                /// </summary>
                private static Dictionary<IntPtr, int> mReferenceCounts = new Dictionary<IntPtr, int>();


                // Reference capability fields 
                private int mObjectReferenceCount = 0;
                /// <summary>
                /// Native object pointer this proxy forwards every call to.
                /// </summary>
                private IntPtr mHandle;
                /// <summary>
                /// Set once the final Dispose has run, so later Dispose calls change nothing.
                /// </summary>
                private bool mDisposed = false;

                private MessageResultProxy(IntPtr instance)
                {
                    // Pointer to the C/C++ object
                    mHandle = instance;
                    // Each new proxy takes one native reference, which Dispose releases once the
                    // handle's entry in mReferenceCounts reaches zero.
                    CWrapper.accessori_message_result__add_ref(instance);

                }

                ~MessageResultProxy()
                {
                    // Passes false, so the finalizer changes no count and releases no native
                    // reference.
                    Dispose(false);
                }

                // Implement IDisposable
                public void Dispose()
                {
                    Dispose(true);
                }

                private void Dispose(bool disposing)
                {
                    // Uses the same lock as CreateObjFromHandle, so a lookup and a dispose cannot
                    // interleave on the counts.
                    lock (mProxies)
                    {
                        if (disposing)
                        {
                            --mObjectReferenceCount;
                        }

                        Dus.Trace3("Dispose called object reference count: " + mObjectReferenceCount + ", for object: " + mHandle.ToString() + ", disposing: " + disposing.ToString() + " , already disposed: " + mDisposed.ToString() + ".");

                        // This is a good point to check and see that the user has freed all proxies in order to avoid IPC messes.
                        Dus.Assert(disposing || mDisposed, "IPC object not disposed, destructor was called with IPC references left!");

                        // Example: a proxy handed out twice has count 2; the first Dispose leaves
                        // 1 and does nothing more, and the second reaches 0 and runs this block.
                        if (disposing && mObjectReferenceCount == 0 && !mDisposed)
                        {
                            // Indicate we are disposed
                            this.mDisposed = true;
                            --mReferenceCounts[mHandle];

                            if (mReferenceCounts[mHandle] == 0)
                            {
                                mProxies.Remove(mHandle);
                                mReferenceCounts.Remove(mHandle);
                                // Releases the native reference taken in the constructor.
                                CWrapper.accessori_message_result__remove_ref(mHandle);
                            }
                        }
                    }
                }

                public void ReplyReceived( Ixvera.IFace.Accessori.IMessage reply)
                {
                    // The reply is converted to a native handle; one reference on that handle is
                    // released after the native call returns.
                    IntPtr replyMarshal = AccessoriConverter.Convert_IMessage_TO_accessori_message_h(reply);
                    CWrapper.accessori_message_result_reply_received(mHandle, replyMarshal);
                    CWrapper.accessori_message__remove_ref(replyMarshal);
                }

                public void MessageFailed()
                {
                    CWrapper.accessori_message_result_message_failed(mHandle);
                }

                //Purpose: Create new objects, and automatically proxies existing objects while keeping reference count.
                //Parameter(s) :
                //Return: IMessageResult
                internal static IMessageResult CreateObjFromHandle(IntPtr instance)
                {
                    lock (mProxies)
                    {
                        Dus.Trace3("Create IResource object for instance: [" + instance.ToString() + "].");

                        IMessageResult newObject = null;

                        // If the weak reference's target has been collected, Target is null, and
                        // the code falls through to create a new proxy.
                        if (mProxies.ContainsKey(instance))
                        {
                            newObject = mProxies[instance].Target as IMessageResult;
                            if (newObject != null)
                            {
                                MessageResultProxy newSpecializedObject = (MessageResultProxy) newObject;
                                newSpecializedObject.mObjectReferenceCount++;
                                Dus.Trace3("Existing object re-used, number of references: [" + newSpecializedObject.mObjectReferenceCount + "].");
                            }
                        }

                        if (newObject == null)
                        {
                            // C++ has created the object, pass it to the C# caller
                            newObject = new MessageResultProxy(instance);

                            ((MessageResultProxy)newObject).mObjectReferenceCount = 1;
                            WeakReference tempProxy = new WeakReference(newObject);
                            mProxies[instance] = tempProxy;

                            // A handle can still have an entry here when an earlier proxy for it
                            // was collected without being disposed, so the count is incremented
                            // instead of reset.
                            if (mReferenceCounts.ContainsKey(instance))
                            {
                                ++mReferenceCounts[instance];
                            }
                            else
                            {
                                mReferenceCounts[instance] = 1;
                            }

                        
                            Dus.Trace3("New object created, number of objects for this instance: [" + mReferenceCounts[instance] + "].");
                        }

                        return newObject;
                    }
                }

                //Purpose: Get Handle
                //Parameter(s) :
                //Return: IntPtr
                internal static IntPtr GetHandle(IMessageResult instance)
                {
                    // Any IMessageResult that is not a proxy gives IntPtr.Zero; for a proxy, the
                    // caller receives the handle with one added native reference.
                    IntPtr ptr = IntPtr.Zero;
                    MessageResultProxy proxy = instance as MessageResultProxy;
                    if (proxy != null)
                    {
                        ptr = proxy.mHandle;
                        CWrapper.accessori_message_result__add_ref(ptr);
                    }
                    return ptr;
                }
            }
        }
    }
}
