namespace Ixvera.IFace.Accessori
{
    using System;
    using System.Collections.Generic;
    using Ixvera.Proglibs.Dus;

    /// <summary>
    /// Port proxy class (C#) for Port
    /// </summary>
    /// <remarks>
    /// Represents the service port used to connect to the engine.
    ///
    /// &lt;p&gt;The service port is the port from via the IEngineController is controlled. It can
    /// (and usually will be) the same as the standard port from which commands and
    /// events can be sent to and received from the engine. The directions supported
    /// via the port in case the IEngineController is the same as IPort are: from
    /// client to engine. (A separate port is created for communication
    /// from engine to client at the other side of tcp/ip connection in case of a
    /// remote connection.) Via the IEngineController interface the complete life
    /// cycle of the engine can be controlled like switching engine to a different
    /// state. &lt;/p&gt;</remarks>
    internal class PortProxy : IPort, System.IDisposable
    {
        /// <summary>
        /// These static maps are shared by all PortProxy objects and guarded by the lock on
        /// mProxies. mProxies holds only a weak reference per native handle, so a proxy no longer
        /// used from managed code can be collected. mReferenceCounts counts how many proxy objects
        /// have been created for each handle.
        /// </summary>
        private static Dictionary<IntPtr, WeakReference> mProxies = new Dictionary<IntPtr, WeakReference>();
        private static Dictionary<IntPtr, int> mReferenceCounts = new Dictionary<IntPtr, int>();

        /// <summary>
        /// Counts how many times CreateObjFromHandle has handed out this proxy, minus the Dispose
        /// calls made on it. Each hand-out must be matched by exactly one Dispose.
        /// </summary>
        private int mObjectReferenceCount = 0;
        private IntPtr mHandle;
        private bool mDisposed = false;

        /// <summary>
        /// Each proxy object takes one native reference here. That reference is returned only when
        /// the last counted proxy for the same handle is disposed.
        /// </summary>
        private PortProxy(IntPtr instance)
        {
            this.mHandle = instance;
            CWrapper.accessori_port__add_ref(instance);
        }

        /// <summary>
        /// Passes false, which releases nothing. It only traces and asserts that Dispose had
        /// already run.
        /// </summary>
        ~PortProxy()
        {
            Dispose(false);
        }

        /// <summary>
        /// Dispose the instance.
        /// </summary>
        /// <remarks>
        /// The proxy instance can be disposed using this operation.
        /// </remarks>
        public void Dispose()
        {
            this.Dispose(true);
        }


        private void Dispose(bool disposing)
        {
            // One static lock guards both maps and the per-object count, because
            // CreateObjFromHandle raises the same count under this lock.
            lock (PortProxy.mProxies)
            {
                if (disposing)
                    --this.mObjectReferenceCount;

                Dus.Trace3("Dispose called object reference count: " + this.mObjectReferenceCount + ", for object: " +
                            this.mHandle + ", disposing: " + disposing + " , already disposed: " + this.mDisposed + ".", "DUS");
                // Holds for every explicit Dispose. From the finalizer it holds only if this proxy
                // was already fully disposed.
                Dus.Assert(disposing || mDisposed, "IPC object not disposed, destructor was called with IPC references left!", "DUS");
        
                // Example: a proxy handed out twice has count 2. The first Dispose leaves 1 and
                // releases nothing; the second leaves 0 and enters this block. Further calls drive
                // the count below zero, and mDisposed prevents a second release.
                if (disposing && this.mObjectReferenceCount == 0 && !mDisposed)
                {
                    mDisposed = true;

                    // The native reference is dropped only when no other counted proxy for this
                    // handle remains. For example, with two proxies counted, the first to finish
                    // leaves 1 and the native object stays referenced.
                    if (--PortProxy.mReferenceCounts[this.mHandle] == 0)
                    {
                        PortProxy.mProxies.Remove(this.mHandle);
                        PortProxy.mReferenceCounts.Remove(this.mHandle);
                        CWrapper.accessori_port__remove_ref(this.mHandle);
                    }
                }
            }            
        }

        /// <summary>
        /// Create a command message
        /// </summary>
        /// <param name="commandId">command to create</param>
        /// <returns>the MessageProxy created</returns>
        /// <remarks>
        /// Creates a command message to be used as input to the execute port command.
        ///
        /// &lt;p&gt;The MessageProxy returned from this operation are allocated once per
        /// command and can not be reused for execute calls to a port.&lt;/p&gt;</remarks>
        public IMessage CreateCommand(int commandId)
        {
            int convertedCommandId = AccessoriConverter.Convert_int_TO_accessori__int_t(commandId);
            // create_command hands back a referenced message handle, and that reference is dropped
            // right after conversion. The returned IMessage therefore relies on its own reference,
            // which a MessageProxy takes in its constructor.
            IntPtr convertedResult = CWrapper.accessori_port_create_command(this.mHandle, convertedCommandId);
            IMessage result = AccessoriConverter.Convert_accessori_message_h_TO_IMessage(convertedResult);
            CWrapper.accessori_message__remove_ref(convertedResult);
            return result;
        }

        /// <summary>
        /// Send message to server
        /// </summary>
        /// <param name="message">to be sent</param>
        /// <param name="result">The result from the operation</param>
        /// <remarks>
        /// The message with all necessary parameters will be sent to the engine.
        /// The result is optional, but should be used to receive the response to this message.</remarks>
        public void SendMessage(IMessage message, IMessageResult result)
        {
            IntPtr convertedMessage = AccessoriConverter.Convert_IMessage_TO_accessori_message_h(message);
            IntPtr convertedResult = AccessoriConverter.Convert_IMessageResult_TO_accessori_message_result_h(result);
            CWrapper.accessori_port_send_message(this.mHandle, convertedMessage, convertedResult);
            // Each converted handle is released once after the send. This balances the reference
            // added when the handle was produced, as GetHandle does.
            CWrapper.accessori_message__remove_ref(convertedMessage);
            CWrapper.accessori_message_result__remove_ref(convertedResult);
        }

        internal static IPort CreateObjFromHandle(IntPtr instance)
        {
            lock (PortProxy.mProxies)
            {
                Dus.Trace3("Create IResource object for instance: [" + instance.ToString() + "].", "DUS");

                IPort objectRef = null;

                // First try to see if there already is a proxy object created earlier.
                if (PortProxy.mProxies.ContainsKey(instance))
                {
                    // Target is null once the earlier proxy has been collected. The stale entry is
                    // then replaced below, and the per-handle count grows.
                    objectRef = PortProxy.mProxies[instance].Target as IPort;

                    if (objectRef != null)
                    {
                        PortProxy proxy = (PortProxy)objectRef;
                        // Reusing a live proxy takes no new native reference, but the caller still
                        // owes one Dispose for this hand-out.
                        proxy.mObjectReferenceCount++;
                        Dus.Trace3("Existing object re-used, number of references: [" +
                            proxy.mObjectReferenceCount + "].", "DUS");
                    }
                }

                if (objectRef == null)
                {
                    // The object initializer runs after the constructor, so the new proxy starts
                    // at count 1 and already holds one native reference.
                    objectRef = new PortProxy(instance)
                                {
                                    mObjectReferenceCount = 1
                                };

                    WeakReference tempRef = new WeakReference(objectRef);
                    PortProxy.mProxies[instance] = tempRef;

                    // Be sure to update the count used, when new is called for this instance, to ensure that the C member is not destroyed.
                    if (mReferenceCounts.ContainsKey(instance))
                        ++mReferenceCounts[instance];
                    else
                        mReferenceCounts[instance] = 1;

                    Dus.Trace3("New object created, number of objects for this instance: [" + mReferenceCounts[instance] + "].", "DUS");
                }
              
                return objectRef;
            }      
        }

        /// <summary>
        /// Returns IntPtr.Zero for any IPort that is not a PortProxy. A nonzero handle carries one
        /// extra native reference taken for the receiver.
        /// </summary>
        internal static IntPtr GetHandle(IPort instance)
        {
            IntPtr handle = IntPtr.Zero;
            PortProxy proxy = instance as PortProxy;
            if (proxy != null)
            {
                handle = proxy.mHandle;
                CWrapper.accessori_port__add_ref(handle);
            }
            return handle;
        }
    }

    /// <summary>
    /// Port stub class (C#) for IPort
    /// </summary>
    /// <remarks>
    /// Represents the service port used to connect to the engine.
    ///
    /// &lt;p&gt;The service port is the port from via the IEngineController is controlled. It can
    /// (and usually will be) the same as the standard port from which commands and
    /// events can be sent to and received from the engine. The directions supported
    /// via the port in case the IEngineController is the same as IPort are: from
    /// client to engine. (A separate port is created for communication
    /// from engine to client at the other side of tcp/ip connection in case of a
    /// remote connection.) Via the IEngineController interface the complete life
    /// cycle of the engine can be controlled like switching engine to a different
    /// state. &lt;/p&gt;</remarks>
    internal class PortStub
    {
        /// <summary>
        /// Stub side for IPort, using the same id-to-object and object-to-handle maps as
        /// SessionStub. When the locks are nested, mStubs is taken before mReferences.
        /// </summary>
        private static Dictionary<int, IPort> mReferences = new Dictionary<int, IPort>();
        private static Dictionary<IPort, IntPtr> mStubs = new Dictionary<IPort, IntPtr>();
        private static int mIPortId;

        private static IntPtr mHandle;

        /// <summary>
        /// Held in static fields so the delegates stay reachable while native code may call them.
        /// </summary>
        private static IPort_OnReleaseDelegate onReleaseDelegate = new IPort_OnReleaseDelegate(OnRelease);
        private static IPortDelegates callbackDelegates = new IPortDelegates(new IPort_CreateCommandDelegate(CreateCommand),
                                                                           new IPort_SendMessageDelegate(SendMessage));

        internal static IntPtr CreateHandle(IPort serverInstance)
        {
            lock (PortStub.mStubs)
            {
                IntPtr handle;
                // The existing handle is reused only if try_add_ref succeeds. Otherwise a new
                // native stub is built and replaces the map entry for this object.
                if (PortStub.mStubs.ContainsKey(serverInstance) &&
                    CWrapper.accessori_port__try_add_ref(PortStub.mStubs[serverInstance]) != 0)
                {
                    handle = PortStub.mStubs[serverInstance];
                }
                else
                {
                    int id;
                    lock (PortStub.mReferences)
                    {
                        // Ids start at 0 and rise by one per native stub. The id is the native
                        // data pointer that GetObjFromHandle and OnRelease read back.
                        id = PortStub.mIPortId++;
                        PortStub.mReferences[id] = serverInstance;
                    }
                    handle = CWrapper.accessori_port__construct(callbackDelegates, new IntPtr(id), TargetCommLibType.COMM_LIB_TYPE__LOCAL,
                                                      onReleaseDelegate);
                    PortStub.mStubs[serverInstance] = handle;
                }
                return handle;
            }
        }

        internal static IPort GetObjFromHandle(IntPtr serverInstance)
        {
            IPort reference = null;
            lock (PortStub.mReferences)
            {
                // A non-local handle gives null. CreateCommand and SendMessage call through the
                // result without a check.
                if (CWrapper.accessori_port__is_local(serverInstance, TargetCommLibType.COMM_LIB_TYPE__LOCAL) != 0)
                {
                    IntPtr data = CWrapper.accessori_port__data(serverInstance);
                    reference = PortStub.mReferences[data.ToInt32()];
                }
            }
            return reference;
        }

        internal static IntPtr Handle
        {
            get { return PortStub.mHandle; }
            set { PortStub.mHandle = value; }
        }

        static internal void OnRelease(System.IntPtr serverInstance)
        {
            IntPtr data = CWrapper.accessori_port__data(serverInstance);
            int referenceIndex = data.ToInt32();

            IPort theReference;
            lock(PortStub.mReferences)
            {
                theReference = PortStub.mReferences[referenceIndex];
                PortStub.mReferences.Remove(referenceIndex);
            }

            lock (PortStub.mStubs)
            {
                // The identity check keeps a newer stub mapping alive when an older, replaced
                // handle for the same object is released.
                if (PortStub.mStubs.ContainsKey(theReference) && PortStub.mStubs[theReference] == serverInstance)
                {
                    PortStub.mStubs.Remove(theReference);
                }
            }
        }

        static internal IntPtr CreateCommand(IntPtr instance, int commandId)
        {
            IPort inst = GetObjFromHandle(instance);
            int convertedCommandId = AccessoriConverter.Convert_accessori__int_t_TO_int(commandId);
            // The message handle goes back to the native caller; this method does not release it.
            return AccessoriConverter.Convert_IMessage_TO_accessori_message_h(inst.CreateCommand(convertedCommandId));
        }

        static internal void SendMessage(IntPtr instance, IntPtr message, IntPtr result)
        {
            IPort inst = GetObjFromHandle(instance);
            IMessage convertedMessage = AccessoriConverter.Convert_accessori_message_h_TO_IMessage(message);
            // The message and result handles are only converted here; this method releases
            // neither.
            IMessageResult convertedResult = AccessoriConverter.Convert_accessori_message_result_h_TO_IMessageResult(result);
            inst.SendMessage(convertedMessage, convertedResult);
        }
    }

    /// <summary>
    /// Structs are sequential by default, so field declaration order is the marshalled callback
    /// order. Reordering the fields changes which method native code invokes.
    /// </summary>
    internal struct IPortDelegates
    {
        private IPort_CreateCommandDelegate CreateCommand;
        private IPort_SendMessageDelegate SendMessage;

        internal IPortDelegates(IPort_CreateCommandDelegate createCommand,
                                          IPort_SendMessageDelegate sendMessage)
        {
            this.CreateCommand = createCommand;
            this.SendMessage = sendMessage;
        }
    }

    /// <summary>
    /// Message proxy class (C#) for Message
    /// </summary>
    /// <remarks>
    /// Represents a message that can be sent via the port or session service port.</remarks>
    internal class MessageProxy : IMessage, System.IDisposable
    {
        /// <summary>
        /// Same scheme as PortProxy. There is a weak reference per native handle and a count of
        /// proxy objects per handle, both guarded by the lock on mProxies.
        /// </summary>
        private static Dictionary<IntPtr, WeakReference> mProxies = new Dictionary<IntPtr, WeakReference>();
        private static Dictionary<IntPtr, int> mReferenceCounts = new Dictionary<IntPtr, int>();

        private int mObjectReferenceCount = 0;
        private IntPtr mHandle;
        private bool mDisposed = false;

        /// <summary>
        /// One native reference per proxy object. It is returned only when the last counted proxy
        /// for the handle is disposed.
        /// </summary>
        private MessageProxy(IntPtr instance)
        {
            this.mHandle = instance;
            CWrapper.accessori_message__add_ref(instance);
        }

        /// <summary>
        /// Releases nothing; it asserts that Dispose had already brought this proxy to zero.
        /// </summary>
        ~MessageProxy()
        {
            Dispose(false);
        }

        /// <summary>
        /// Dispose the instance.
        /// </summary>
        /// <remarks>
        /// The proxy instance can be disposed using this operation.
        /// </remarks>
        public void Dispose()
        {
            this.Dispose(true);
        }


        private void Dispose(bool disposing)
        {
            lock (MessageProxy.mProxies)
            {
                if (disposing)
                    --this.mObjectReferenceCount;

                Dus.Trace3("Dispose called object reference count: " + this.mObjectReferenceCount + ", for object: " +
                            this.mHandle + ", disposing: " + disposing + " , already disposed: " + this.mDisposed + ".", "DUS");
                Dus.Assert(disposing || mDisposed, "IPC object not disposed, destructor was called with IPC references left!", "DUS");
        
                // Each hand-out from CreateObjFromHandle needs one Dispose. This block runs once,
                // on the call that brings the count to zero, and mDisposed stops any later call
                // from entering it.
                if (disposing && this.mObjectReferenceCount == 0 && !mDisposed)
                {
                    mDisposed = true;

                    // Example: with two proxy objects counted for one handle, disposing the first
                    // leaves 1. Disposing the second reaches 0 and drops the native reference.
                    if (--MessageProxy.mReferenceCounts[this.mHandle] == 0)
                    {
                        MessageProxy.mProxies.Remove(this.mHandle);
                        MessageProxy.mReferenceCounts.Remove(this.mHandle);
                        CWrapper.accessori_message__remove_ref(this.mHandle);
                    }
                }
            }            
        }

        /// <summary>
        /// Get command id
        /// </summary>
        /// <returns>the command id this Message is a representation of</returns>
        /// <remarks>
        /// A message is always generated to be used for a certain command, and this operation returns 
        /// the command id specified when creating the Message.</remarks>
        public int GetCommandId()
        {
            return AccessoriConverter.Convert_accessori__int_t_TO_int(CWrapper.accessori_message_get_command_id(this.mHandle));
        }

        /// <summary>
        /// Get a numeric parameter
        /// </summary>
        /// <param name="parameterId">to get a value from</param>
        /// <returns>parameter value</returns>
        /// <remarks>
        /// The operation will convert the value the parameter is currently holding to a for the application suitable value.
        ///
        /// &lt;p&gt;Alwayse use result object to finde out if value is valid.&lt;/p&gt;</remarks>
        public int GetNumericParameter(int parameterId)
        {
            int convertedParameterId = AccessoriConverter.Convert_int_TO_accessori__int_t(parameterId);
            return AccessoriConverter.Convert_accessori__int_t_TO_int(CWrapper.accessori_message_get_numeric_parameter(this.mHandle, convertedParameterId));
        }

        /// <summary>
        /// Get a boolean parameter
        /// </summary>
        /// <param name="parameterId">to get a value from</param>
        /// <returns>parameter</returns>
        /// <remarks>
        /// The operation will convert the value the parameter is currently holding to a for the application suitable value.
        ///
        /// &lt;p&gt;Alwayse use result object to finde out if value is valid.&lt;/p&gt;</remarks>
        public bool GetBoolParameter(int parameterId)
        {
            int convertedParameterId = AccessoriConverter.Convert_int_TO_accessori__int_t(parameterId);
            return AccessoriConverter.Convert_accessori__boolean_t_TO_bool(CWrapper.accessori_message_get_bool_parameter(this.mHandle, convertedParameterId));
        }

        /// <summary>
        /// Get a string parameter
        /// </summary>
        /// <param name="parameterId">to get a value from</param>
        /// <returns>parameter value</returns>
        /// <remarks>
        /// The operation will convert the value the parameter is currently holding to a for the application suitable value.
        ///
        /// &lt;p&gt;Alwayse use result object to finde out if value is valid.&lt;/p&gt;</remarks>
        public string GetStringParameter(int parameterId)
        {
            int convertedParameterId = AccessoriConverter.Convert_int_TO_accessori__int_t(parameterId);
            // The string handle is owned by this caller and is destructed right after conversion.
            // MessageStub.GetStringParameter hands out such a handle for the caller to free.
            System.IntPtr convertedResult = CWrapper.accessori_message_get_string_parameter(this.mHandle, convertedParameterId);
            string result = AccessoriConverter.Convert_accessori__string_h_TO_string(convertedResult);
            CWrapper.accessori_string__destruct(convertedResult);
            return result;
        }

        /// <summary>
        /// Get OctetString parameter
        /// </summary>
        /// <param name="parameterId">to get a value from</param>
        /// <param name="parameterSize">as out parameter</param>
        /// <returns>a message data object</returns>
        /// <remarks>
        /// The operation will convert the value the parameter is currently holding to a for the application suitable value.
        ///
        /// &lt;p&gt;Alwayse use result object to finde out if value is valid.&lt;/p&gt;</remarks>
        public Data GetOctetStringParameter(int parameterId, out int parameterSize)
        {
            int convertedParameterId = AccessoriConverter.Convert_int_TO_accessori__int_t(parameterId);
            int convertedParameterSize;
            // The native call fills the size through its out argument before the data handle is
            // converted.
            System.IntPtr convertedResult = CWrapper.accessori_message_get_octet_string_parameter(this.mHandle, convertedParameterId, out convertedParameterSize);
            parameterSize = AccessoriConverter.Convert_accessori__int_t_TO_int(convertedParameterSize);
            Data result = AccessoriConverter.Convert_accessori_data_h_TO_Data(convertedResult);
            // The data handle is released right after conversion, so the returned Data must not
            // rely on that handle staying alive.
            CWrapper.accessori_data__remove_ref(convertedResult);
            return result;
        }

        /// <summary>
        /// Is parameter NULL
        /// </summary>
        /// <param name="parameterId">check if it's NULL</param>
        /// <returns>if the parameter is NULL</returns>
        /// <remarks>
        /// All data parameters supports 'NULL' as valid. The value 'NULL' means that it does not have any
        /// valid value, and internally it's represented as 'NULL'.</remarks>
        public bool IsNullParameter(int parameterId)
        {
            int convertedParameterId = AccessoriConverter.Convert_int_TO_accessori__int_t(parameterId);
            return AccessoriConverter.Convert_accessori__boolean_t_TO_bool(CWrapper.accessori_message_is_null_parameter(this.mHandle, convertedParameterId));
        }

        /// <summary>
        /// Set a numeric parameter.
        /// </summary>
        /// <param name="parameterId">to set a value for</param>
        /// <param name="parameterSize">the size of he parameter</param>
        /// <param name="value">to be set</param>
        /// <remarks>
        /// The value cannot be set to invalid, but to NULL.
        ///
        /// &lt;p&gt;Parameters that exist but does not have a value will be sent with the value NULL
        /// to the engine.&lt;/p&gt;</remarks>
        public void SetNumericParameter(int parameterId, int parameterSize, int value)
        {
            int convertedParameterId = AccessoriConverter.Convert_int_TO_accessori__int_t(parameterId);
            int convertedParameterSize = AccessoriConverter.Convert_int_TO_accessori__int_t(parameterSize);
            int convertedValue = AccessoriConverter.Convert_int_TO_accessori__int_t(value);
            CWrapper.accessori_message_set_numeric_parameter(this.mHandle, convertedParameterId, convertedParameterSize, convertedValue);
        }

        /// <summary>
        /// Set a bool parameter
        /// </summary>
        /// <param name="parameterId">to set a value for</param>
        /// <param name="parameterSize">the size of he parameter</param>
        /// <param name="value">to be set</param>
        /// <remarks>
        /// The value cannot be set to invalid, but to NULL.
        ///
        /// &lt;p&gt;Parameters that exist but does not have a value will be sent with the value NULL
        /// to the server.&lt;/p&gt; </remarks>
        public void SetBoolParameter(int parameterId, int parameterSize, bool value)
        {
            int convertedParameterId = AccessoriConverter.Convert_int_TO_accessori__int_t(parameterId);
            int convertedParameterSize = AccessoriConverter.Convert_int_TO_accessori__int_t(parameterSize);
            // Booleans cross the native boundary as a byte.
            byte convertedValue = AccessoriConverter.Convert_bool_TO_accessori__boolean_t(value);
            CWrapper.accessori_message_set_bool_parameter(this.mHandle, convertedParameterId, convertedParameterSize, convertedValue);
        }

        /// <summary>
        /// Set a string parameter
        /// </summary>
        /// <param name="parameterId">to set a value for</param>
        /// <param name="value">to be set</param>
        /// <remarks>
        /// The value cannot be set to invalid, but to NULL.
        ///
        /// &lt;p&gt;Parameters that exist but does not have a value will be sent with the value NULL
        /// to the server.&lt;/p&gt;</remarks>
        public void SetStringParameter(int parameterId, string value)
        {
            int convertedParameterId = AccessoriConverter.Convert_int_TO_accessori__int_t(parameterId);
            System.IntPtr convertedValue = AccessoriConverter.Convert_string_TO_accessori__string_h(value);
            // The string handle is destructed as soon as the setter returns, so the native side
            // cannot keep it. MessageStub.SetStringParameter only reads such a handle.
            CWrapper.accessori_message_set_string_parameter(this.mHandle, convertedParameterId, convertedValue);
            CWrapper.accessori_string__destruct(convertedValue);
        }

        /// <summary>
        /// Set a OctetString parameter
        /// </summary>
        /// <param name="parameterId">to set a value for</param>
        /// <param name="parameterSize">the value size in bytes</param>
        /// <param name="value">to be set</param>
        /// <remarks>
        /// The value cannot be set to invalid, but to NULL.
        ///
        /// &lt;p&gt;Parameters that exist but does not have a value will be sent with the value NULL
        /// to the server.&lt;/p&gt;</remarks>
        public void SetOctetStringParameter(int parameterId, int parameterSize, Data value)
        {
            int convertedParameterId = AccessoriConverter.Convert_int_TO_accessori__int_t(parameterId);
            int convertedParameterSize = AccessoriConverter.Convert_int_TO_accessori__int_t(parameterSize);
            System.IntPtr convertedValue = AccessoriConverter.Convert_Data_TO_accessori_data_h(value);
            CWrapper.accessori_message_set_octet_string_parameter(this.mHandle, convertedParameterId, convertedParameterSize, convertedValue);
            // Released right after the call, so the setter gets no lasting reference from this
            // method.
            CWrapper.accessori_data__remove_ref(convertedValue);
        }

        internal static IMessage CreateObjFromHandle(IntPtr instance)
        {
            lock (MessageProxy.mProxies)
            {
                Dus.Trace3("Create IResource object for instance: [" + instance.ToString() + "].", "DUS");

                IMessage objectRef = null;

                // First try to see if there already is a proxy object created earlier.
                if (MessageProxy.mProxies.ContainsKey(instance))
                {
                    // Target is null once the earlier proxy has been collected. A new proxy then
                    // replaces the stale entry, and the per-handle count grows.
                    objectRef = MessageProxy.mProxies[instance].Target as IMessage;

                    if (objectRef != null)
                    {
                        MessageProxy proxy = (MessageProxy)objectRef;
                        // Reusing a live proxy takes no new native reference, but the caller owes
                        // one Dispose for this hand-out.
                        proxy.mObjectReferenceCount++;
                        Dus.Trace3("Existing object re-used, number of references: [" +
                            proxy.mObjectReferenceCount + "].", "DUS");
                    }
                }

                if (objectRef == null)
                {
                    // The initializer runs after the constructor, so the proxy starts at count 1
                    // and already holds one native reference.
                    objectRef = new MessageProxy(instance)
                                {
                                    mObjectReferenceCount = 1
                                };

                    WeakReference tempRef = new WeakReference(objectRef);
                    MessageProxy.mProxies[instance] = tempRef;

                    // Be sure to update the count used, when new is called for this instance, to ensure that the C member is not destroyed.
                    if (mReferenceCounts.ContainsKey(instance))
                        ++mReferenceCounts[instance];
                    else
                        mReferenceCounts[instance] = 1;

                    Dus.Trace3("New object created, number of objects for this instance: [" + mReferenceCounts[instance] + "].", "DUS");
                }
              
                return objectRef;
            }      
        }

        /// <summary>
        /// Returns IntPtr.Zero for any IMessage that is not a MessageProxy. A nonzero handle
        /// carries one extra native reference for the receiver to release.
        /// </summary>
        internal static IntPtr GetHandle(IMessage instance)
        {
            IntPtr handle = IntPtr.Zero;
            MessageProxy proxy = instance as MessageProxy;
            if (proxy != null)
            {
                handle = proxy.mHandle;
                CWrapper.accessori_message__add_ref(handle);
            }
            return handle;
        }
    }

    /// <summary>
    /// Message stub class (C#) for IMessage
    /// </summary>
    /// <remarks>
    /// Represents a message that can be sent via the port or session service port.</remarks>
    internal class MessageStub
    {
        /// <summary>
        /// Stub side for IMessage, using the same id scheme as PortStub. When the locks are nested,
        /// mStubs is taken before mReferences.
        /// </summary>
        private static Dictionary<int, IMessage> mReferences = new Dictionary<int, IMessage>();
        private static Dictionary<IMessage, IntPtr> mStubs = new Dictionary<IMessage, IntPtr>();
        private static int mIMessageId;

        private static IntPtr mHandle;

        /// <summary>
        /// Held in static fields so the delegates stay reachable while native code may call them.
        /// </summary>
        private static IMessage_OnReleaseDelegate onReleaseDelegate = new IMessage_OnReleaseDelegate(OnRelease);
        private static IMessageDelegates callbackDelegates = new IMessageDelegates(new IMessage_GetCommandIdDelegate(GetCommandId),
                                                                           new IMessage_GetNumericParameterDelegate(GetNumericParameter),
                                                                           new IMessage_GetBoolParameterDelegate(GetBoolParameter),
                                                                           new IMessage_GetStringParameterDelegate(GetStringParameter),
                                                                           new IMessage_GetOctetStringParameterDelegate(GetOctetStringParameter),
                                                                           new IMessage_IsNullParameterDelegate(IsNullParameter),
                                                                           new IMessage_SetNumericParameterDelegate(SetNumericParameter),
                                                                           new IMessage_SetBoolParameterDelegate(SetBoolParameter),
                                                                           new IMessage_SetStringParameterDelegate(SetStringParameter),
                                                                           new IMessage_SetOctetStringParameterDelegate(SetOctetStringParameter));

        internal static IntPtr CreateHandle(IMessage serverInstance)
        {
            lock (MessageStub.mStubs)
            {
                IntPtr handle;
                // The existing handle is reused only if try_add_ref succeeds. Otherwise a new stub
                // replaces the map entry.
                if (MessageStub.mStubs.ContainsKey(serverInstance) &&
                    CWrapper.accessori_message__try_add_ref(MessageStub.mStubs[serverInstance]) != 0)
                {
                    handle = MessageStub.mStubs[serverInstance];
                }
                else
                {
                    int id;
                    lock (MessageStub.mReferences)
                    {
                        // Ids start at 0 and rise by one per native stub. The id travels as the
                        // data pointer read back by GetObjFromHandle and OnRelease.
                        id = MessageStub.mIMessageId++;
                        MessageStub.mReferences[id] = serverInstance;
                    }
                    handle = CWrapper.accessori_message__construct(callbackDelegates, new IntPtr(id), TargetCommLibType.COMM_LIB_TYPE__LOCAL,
                                                      onReleaseDelegate);
                    MessageStub.mStubs[serverInstance] = handle;
                }
                return handle;
            }
        }

        internal static IMessage GetObjFromHandle(IntPtr serverInstance)
        {
            IMessage reference = null;
            lock (MessageStub.mReferences)
            {
                // A non-local handle gives null. Every callback below calls through the result
                // without a check.
                if (CWrapper.accessori_message__is_local(serverInstance, TargetCommLibType.COMM_LIB_TYPE__LOCAL) != 0)
                {
                    IntPtr data = CWrapper.accessori_message__data(serverInstance);
                    reference = MessageStub.mReferences[data.ToInt32()];
                }
            }
            return reference;
        }

        internal static IntPtr Handle
        {
            get { return MessageStub.mHandle; }
            set { MessageStub.mHandle = value; }
        }

        static internal void OnRelease(System.IntPtr serverInstance)
        {
            IntPtr data = CWrapper.accessori_message__data(serverInstance);
            int referenceIndex = data.ToInt32();

            IMessage theReference;
            lock(MessageStub.mReferences)
            {
                theReference = MessageStub.mReferences[referenceIndex];
                MessageStub.mReferences.Remove(referenceIndex);
            }

            lock (MessageStub.mStubs)
            {
                // The identity check keeps a newer mapping alive when an older, replaced handle
                // for the same object is released.
                if (MessageStub.mStubs.ContainsKey(theReference) && MessageStub.mStubs[theReference] == serverInstance)
                {
                    MessageStub.mStubs.Remove(theReference);
                }
            }
        }

        static internal int GetCommandId(IntPtr instance)
        {
            IMessage inst = GetObjFromHandle(instance);
            return AccessoriConverter.Convert_int_TO_accessori__int_t(inst.GetCommandId());
        }

        static internal int GetNumericParameter(IntPtr instance, int parameterId)
        {
            IMessage inst = GetObjFromHandle(instance);
            int convertedParameterId = AccessoriConverter.Convert_accessori__int_t_TO_int(parameterId);
            return AccessoriConverter.Convert_int_TO_accessori__int_t(inst.GetNumericParameter(convertedParameterId));
        }

        static internal byte GetBoolParameter(IntPtr instance, int parameterId)
        {
            IMessage inst = GetObjFromHandle(instance);
            int convertedParameterId = AccessoriConverter.Convert_accessori__int_t_TO_int(parameterId);
            return AccessoriConverter.Convert_bool_TO_accessori__boolean_t(inst.GetBoolParameter(convertedParameterId));
        }

        static internal IntPtr GetStringParameter(IntPtr instance, int parameterId)
        {
            IMessage inst = GetObjFromHandle(instance);
            int convertedParameterId = AccessoriConverter.Convert_accessori__int_t_TO_int(parameterId);
            // The returned string handle belongs to the native caller.
            // MessageProxy.GetStringParameter destructs such a handle after reading it.
            return AccessoriConverter.Convert_string_TO_accessori__string_h(inst.GetStringParameter(convertedParameterId));
        }

        static internal IntPtr GetOctetStringParameter(IntPtr instance, int parameterId, out int parameterSize)
        {
            IMessage inst = GetObjFromHandle(instance);
            int convertedParameterId = AccessoriConverter.Convert_accessori__int_t_TO_int(parameterId);
            int convertedparameterSize;
            Data returnValue = inst.GetOctetStringParameter(convertedParameterId, out convertedparameterSize);
            // The size is written to the out argument before the data is converted. Both values
            // reach the native caller.
            parameterSize = AccessoriConverter.Convert_int_TO_accessori__int_t(convertedparameterSize);
            return AccessoriConverter.Convert_Data_TO_accessori_data_h(returnValue);
        }

        static internal byte IsNullParameter(IntPtr instance, int parameterId)
        {
            IMessage inst = GetObjFromHandle(instance);
            int convertedParameterId = AccessoriConverter.Convert_accessori__int_t_TO_int(parameterId);
            return AccessoriConverter.Convert_bool_TO_accessori__boolean_t(inst.IsNullParameter(convertedParameterId));
        }

        static internal void SetNumericParameter(IntPtr instance, int parameterId, int parameterSize, int value)
        {
            IMessage inst = GetObjFromHandle(instance);
            int convertedParameterId = AccessoriConverter.Convert_accessori__int_t_TO_int(parameterId);
            int convertedParameterSize = AccessoriConverter.Convert_accessori__int_t_TO_int(parameterSize);
            int convertedValue = AccessoriConverter.Convert_accessori__int_t_TO_int(value);
            inst.SetNumericParameter(convertedParameterId, convertedParameterSize, convertedValue);
        }

        static internal void SetBoolParameter(IntPtr instance, int parameterId, int parameterSize, byte value)
        {
            IMessage inst = GetObjFromHandle(instance);
            int convertedParameterId = AccessoriConverter.Convert_accessori__int_t_TO_int(parameterId);
            int convertedParameterSize = AccessoriConverter.Convert_accessori__int_t_TO_int(parameterSize);
            bool convertedValue = AccessoriConverter.Convert_accessori__boolean_t_TO_bool(value);
            inst.SetBoolParameter(convertedParameterId, convertedParameterSize, convertedValue);
        }

        static internal void SetStringParameter(IntPtr instance, int parameterId, IntPtr value)
        {
            IMessage inst = GetObjFromHandle(instance);
            int convertedParameterId = AccessoriConverter.Convert_accessori__int_t_TO_int(parameterId);
            // This method does not destruct the incoming string handle.
            // MessageProxy.SetStringParameter frees its own handle after the call returns.
            string convertedValue = AccessoriConverter.Convert_accessori__string_h_TO_string(value);
            inst.SetStringParameter(convertedParameterId, convertedValue);
        }

        static internal void SetOctetStringParameter(IntPtr instance, int parameterId, int parameterSize, IntPtr value)
        {
            IMessage inst = GetObjFromHandle(instance);
            int convertedParameterId = AccessoriConverter.Convert_accessori__int_t_TO_int(parameterId);
            int convertedParameterSize = AccessoriConverter.Convert_accessori__int_t_TO_int(parameterSize);
            Data convertedValue = AccessoriConverter.Convert_accessori_data_h_TO_Data(value);
            inst.SetOctetStringParameter(convertedParameterId, convertedParameterSize, convertedValue);
        }
    }

    /// <summary>
    /// Structs are sequential by default, so field order decides each callback's marshalled slot.
    /// Reordering the fields changes which method native code invokes.
    /// </summary>
    internal struct IMessageDelegates
    {
        private IMessage_GetCommandIdDelegate GetCommandId;
        private IMessage_GetNumericParameterDelegate GetNumericParameter;
        private IMessage_GetBoolParameterDelegate GetBoolParameter;
        private IMessage_GetStringParameterDelegate GetStringParameter;
        private IMessage_GetOctetStringParameterDelegate GetOctetStringParameter;
        private IMessage_IsNullParameterDelegate IsNullParameter;
        private IMessage_SetNumericParameterDelegate SetNumericParameter;
        private IMessage_SetBoolParameterDelegate SetBoolParameter;
        private IMessage_SetStringParameterDelegate SetStringParameter;
        private IMessage_SetOctetStringParameterDelegate SetOctetStringParameter;

        internal IMessageDelegates(IMessage_GetCommandIdDelegate getCommandId,
                                          IMessage_GetNumericParameterDelegate getNumericParameter,
                                          IMessage_GetBoolParameterDelegate getBoolParameter,
                                          IMessage_GetStringParameterDelegate getStringParameter,
                                          IMessage_GetOctetStringParameterDelegate getOctetStringParameter,
                                          IMessage_IsNullParameterDelegate isNullParameter,
                                          IMessage_SetNumericParameterDelegate setNumericParameter,
                                          IMessage_SetBoolParameterDelegate setBoolParameter,
                                          IMessage_SetStringParameterDelegate setStringParameter,
                                          IMessage_SetOctetStringParameterDelegate setOctetStringParameter)
        {
            this.GetCommandId = getCommandId;
            this.GetNumericParameter = getNumericParameter;
            this.GetBoolParameter = getBoolParameter;
            this.GetStringParameter = getStringParameter;
            this.GetOctetStringParameter = getOctetStringParameter;
            this.IsNullParameter = isNullParameter;
            this.SetNumericParameter = setNumericParameter;
            this.SetBoolParameter = setBoolParameter;
            this.SetStringParameter = setStringParameter;
            this.SetOctetStringParameter = setOctetStringParameter;
        }
    }
}
