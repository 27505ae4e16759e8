namespace Ixvera.IFace.Accessori
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    public class AccessoriConverter
    {
        public static int Convert_int_TO_accessori__int_t(int value)
        {
            // The native int type is marshalled as a C# int, so this and the double conversions
            // below pass the value through unchanged.
            return value;
        }

        public static int Convert_accessori__int_t_TO_int(int value)
        {
            return value;
        }

        public static double Convert_double_TO_accessori__double_t(double value)
        {
            return value;
        }

        public static double Convert_accessori__double_t_TO_double(double value)
        {
            return value;
        }

        public static byte Convert_bool_TO_accessori__boolean_t(bool value)
        {
            // true becomes 1 and false 0, the byte the native boolean functions take.
            return (byte)(value ? 1 : 0);
        }

        public static bool Convert_accessori__boolean_t_TO_bool(byte value)
        {
            // Any non-zero byte reads as true, not just 1.
            return (value == 0 ? false : true);
        }

        public static IntPtr Convert_string_TO_accessori__string_h(string value)
        {
            if (value == null)
            {
                return IntPtr.Zero;
            }
            else
            {
                byte[] TheUTF8Array = Encoding.UTF8.GetBytes(value);
                // SizeOf(byte) is 1, so this is the UTF-8 length plus one for the terminating
                // zero; "héllo" encodes to 6 bytes and gets a 7-byte buffer.
                IntPtr TheValuePointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(byte))*(TheUTF8Array.Length + 1));
                Marshal.Copy(TheUTF8Array, 0, TheValuePointer, TheUTF8Array.Length);
                Marshal.WriteByte(TheValuePointer, TheUTF8Array.Length, 0);

                IntPtr TheReturnValue = CWrapper.accessori_string__construct(TheValuePointer);
                // The buffer is freed as soon as the native string exists, so the returned handle
                // must not depend on it.
                Marshal.FreeHGlobal(TheValuePointer);

                return TheReturnValue;
            }
        }

        public static string Convert_accessori__string_h_TO_string(IntPtr value)
        {
            if (value == IntPtr.Zero)
            {
                return null;
            }
            else
            {
                int TheLength = 0;
                // Counts bytes up to the first zero; text containing a zero byte is cut there, and
                // a pointer to a zero byte gives "".
                while (Marshal.ReadByte(value, TheLength) > 0)
                {
                    TheLength++;
                }

                byte[] TheUTF8Array = new byte[TheLength];
                Marshal.Copy(value, TheUTF8Array, 0, TheLength);
                // The native string is only read; its handle is not released here.
                return Encoding.UTF8.GetString(TheUTF8Array);
            }
        }

        public static int Convert_PortType_TO_accessori_port_type_t(PortType value)
        {
            return (int)value;
        }

        public static PortType Convert_accessori_port_type_t_TO_PortType(int value)
        {
            // Unchecked cast: an int that names no PortType member still comes back as a PortType.
            return (PortType)(value);
        }

        public static IntPtr Convert_Data_TO_accessori_data_h(Data value)
        {
            if (value == null)
            {
                return IntPtr.Zero;
            }

            // The length is fixed up front, and indexes 0 to Count - 1 are then written in
            // enumeration order.
            IntPtr TheReturnValue = CWrapper.accessori_data__construct(value.Count);

            int TheCounter = 0;
            foreach (int TheValue in value)
            {
                int TheConvertedValue = Convert_int_TO_accessori__int_t(TheValue);
                CWrapper.accessori_data_set(TheReturnValue, TheCounter, TheConvertedValue);
                TheCounter++;
            }

            return TheReturnValue;
        }

        public static Data Convert_accessori_data_h_TO_Data(IntPtr value)
        {
            if (value == IntPtr.Zero)
            {
                return null;
            }

            int count = CWrapper.accessori_data__get_length(value);
            // count is only the starting capacity; elements are still added one by one.
            Data TheReturnValue = new Data(count);
            for (int i=0; i<count; i++)
            {
                int TheValue = Convert_accessori__int_t_TO_int(CWrapper.accessori_data_get(value, i));
                TheReturnValue.Add(TheValue);
            }

            return TheReturnValue;
        }
        /// <summary>
        /// Objects cross as handles in both directions. null maps to IntPtr.Zero, an object
        /// SessionProxy already has a handle for gives back that handle, and anything else gets a
        /// stub handle, so a native object is not wrapped again on its way back.
        /// </summary>
        public static IntPtr Convert_ISession_TO_accessori_session_h(ISession value)
        {
            if (value == null)
            {
                return IntPtr.Zero;
            }

            // Check if we already have or create a proxy and return it
            IntPtr TheProxy = SessionProxy.GetHandle(value);
            if (TheProxy != IntPtr.Zero)
            {
                return TheProxy;
            }

            // No proxy was found so create a new stub instead
            return SessionStub.CreateHandle(value);
        }

        /// <summary>
        /// Reverse of the method above: a stub handle yields the managed object it was made from,
        /// so identity survives a round trip; other handles go to SessionProxy.CreateObjFromHandle.
        /// </summary>
        public static ISession Convert_accessori_session_h_TO_ISession(IntPtr value)
        {
            if (value == IntPtr.Zero)
            {
                return null;
            }

            // Check if we already have a stub for the incoming reference
            // and return it's original referenced instance
            ISession TheStub = SessionStub.GetObjFromHandle(value);
            if (TheStub != null)
            {
                return TheStub;
            }

            // No stub was found so create a second level proxy instead
            return SessionProxy.CreateObjFromHandle(value);
        }
        /// <summary>
        /// Same handle scheme as for ISession.
        /// </summary>
        public static IntPtr Convert_IPort_TO_accessori_port_h(IPort value)
        {
            if (value == null)
            {
                return IntPtr.Zero;
            }

            // Check if we already have or create a proxy and return it
            IntPtr TheProxy = PortProxy.GetHandle(value);
            if (TheProxy != IntPtr.Zero)
            {
                return TheProxy;
            }

            // No proxy was found so create a new stub instead
            return PortStub.CreateHandle(value);
        }

        /// <summary>
        /// Same handle scheme as for ISession.
        /// </summary>
        public static IPort Convert_accessori_port_h_TO_IPort(IntPtr value)
        {
            if (value == IntPtr.Zero)
            {
                return null;
            }

            // Check if we already have a stub for the incoming reference
            // and return it's original referenced instance
            IPort TheStub = PortStub.GetObjFromHandle(value);
            if (TheStub != null)
            {
                return TheStub;
            }

            // No stub was found so create a second level proxy instead
            return PortProxy.CreateObjFromHandle(value);
        }
        /// <summary>
        /// Same handle scheme as for ISession.
        /// </summary>
        public static IntPtr Convert_IMessage_TO_accessori_message_h(IMessage value)
        {
            if (value == null)
            {
                return IntPtr.Zero;
            }

            // Check if we already have or create a proxy and return it
            IntPtr TheProxy = MessageProxy.GetHandle(value);
            if (TheProxy != IntPtr.Zero)
            {
                return TheProxy;
            }

            // No proxy was found so create a new stub instead
            return MessageStub.CreateHandle(value);
        }

        /// <summary>
        /// Same handle scheme as for ISession.
        /// </summary>
        public static IMessage Convert_accessori_message_h_TO_IMessage(IntPtr value)
        {
            if (value == IntPtr.Zero)
            {
                return null;
            }

            // Check if we already have a stub for the incoming reference
            // and return it's original referenced instance
            IMessage TheStub = MessageStub.GetObjFromHandle(value);
            if (TheStub != null)
            {
                return TheStub;
            }

            // No stub was found so create a second level proxy instead
            return MessageProxy.CreateObjFromHandle(value);
        }
        /// <summary>
        /// Same handle scheme as for ISession.
        /// </summary>
        public static IntPtr Convert_IEventClient_TO_accessori_event_client_h(IEventClient value)
        {
            if (value == null)
            {
                return IntPtr.Zero;
            }

            // Check if we already have or create a proxy and return it
            IntPtr TheProxy = EventClientProxy.GetHandle(value);
            if (TheProxy != IntPtr.Zero)
            {
                return TheProxy;
            }

            // No proxy was found so create a new stub instead
            return EventClientStub.CreateHandle(value);
        }

        /// <summary>
        /// Same handle scheme as for ISession.
        /// </summary>
        public static IEventClient Convert_accessori_event_client_h_TO_IEventClient(IntPtr value)
        {
            if (value == IntPtr.Zero)
            {
                return null;
            }

            // Check if we already have a stub for the incoming reference
            // and return it's original referenced instance
            IEventClient TheStub = EventClientStub.GetObjFromHandle(value);
            if (TheStub != null)
            {
                return TheStub;
            }

            // No stub was found so create a second level proxy instead
            return EventClientProxy.CreateObjFromHandle(value);
        }
        /// <summary>
        /// Same handle scheme as for ISession.
        /// </summary>
        public static IntPtr Convert_IEpc_TO_accessori_epc_h(IEpc value)
        {
            if (value == null)
            {
                return IntPtr.Zero;
            }

            // Check if we already have or create a proxy and return it
            IntPtr TheProxy = EpcProxy.GetHandle(value);
            if (TheProxy != IntPtr.Zero)
            {
                return TheProxy;
            }

            // No proxy was found so create a new stub instead
            return EpcStub.CreateHandle(value);
        }

        /// <summary>
        /// Same handle scheme as for ISession.
        /// </summary>
        public static IEpc Convert_accessori_epc_h_TO_IEpc(IntPtr value)
        {
            if (value == IntPtr.Zero)
            {
                return null;
            }

            // Check if we already have a stub for the incoming reference
            // and return it's original referenced instance
            IEpc TheStub = EpcStub.GetObjFromHandle(value);
            if (TheStub != null)
            {
                return TheStub;
            }

            // No stub was found so create a second level proxy instead
            return EpcProxy.CreateObjFromHandle(value);
        }
        /// <summary>
        /// Same handle scheme as for ISession.
        /// </summary>
        public static IntPtr Convert_IMonitor_TO_accessori_monitor_h(IMonitor value)
        {
            if (value == null)
            {
                return IntPtr.Zero;
            }

            // Check if we already have or create a proxy and return it
            IntPtr TheProxy = MonitorProxy.GetHandle(value);
            if (TheProxy != IntPtr.Zero)
            {
                return TheProxy;
            }

            // No proxy was found so create a new stub instead
            return MonitorStub.CreateHandle(value);
        }

        /// <summary>
        /// Same handle scheme as for ISession.
        /// </summary>
        public static IMonitor Convert_accessori_monitor_h_TO_IMonitor(IntPtr value)
        {
            if (value == IntPtr.Zero)
            {
                return null;
            }

            // Check if we already have a stub for the incoming reference
            // and return it's original referenced instance
            IMonitor TheStub = MonitorStub.GetObjFromHandle(value);
            if (TheStub != null)
            {
                return TheStub;
            }

            // No stub was found so create a second level proxy instead
            return MonitorProxy.CreateObjFromHandle(value);
        }
        /// <summary>
        /// Same handle scheme as for ISession.
        /// </summary>
        public static IntPtr Convert_ISessionClient_TO_accessori_session_client_h(ISessionClient value)
        {
            if (value == null)
            {
                return IntPtr.Zero;
            }

            // Check if we already have or create a proxy and return it
            IntPtr TheProxy = SessionClientProxy.GetHandle(value);
            if (TheProxy != IntPtr.Zero)
            {
                return TheProxy;
            }

            // No proxy was found so create a new stub instead
            return SessionClientStub.CreateHandle(value);
        }

        /// <summary>
        /// Same handle scheme as for ISession.
        /// </summary>
        public static ISessionClient Convert_accessori_session_client_h_TO_ISessionClient(IntPtr value)
        {
            if (value == IntPtr.Zero)
            {
                return null;
            }

            // Check if we already have a stub for the incoming reference
            // and return it's original referenced instance
            ISessionClient TheStub = SessionClientStub.GetObjFromHandle(value);
            if (TheStub != null)
            {
                return TheStub;
            }

            // No stub was found so create a second level proxy instead
            return SessionClientProxy.CreateObjFromHandle(value);
        }
        /// <summary>
        /// Same handle scheme as for ISession.
        /// </summary>
        public static IntPtr Convert_IMessageResult_TO_accessori_message_result_h(IMessageResult value)
        {
            if (value == null)
            {
                return IntPtr.Zero;
            }

            // Check if we already have or create a proxy and return it
            IntPtr TheProxy = MessageResultProxy.GetHandle(value);
            if (TheProxy != IntPtr.Zero)
            {
                return TheProxy;
            }

            // No proxy was found so create a new stub instead
            return MessageResultStub.CreateHandle(value);
        }

        /// <summary>
        /// Same handle scheme as for ISession.
        /// </summary>
        public static IMessageResult Convert_accessori_message_result_h_TO_IMessageResult(IntPtr value)
        {
            if (value == IntPtr.Zero)
            {
                return null;
            }

            // Check if we already have a stub for the incoming reference
            // and return it's original referenced instance
            IMessageResult TheStub = MessageResultStub.GetObjFromHandle(value);
            if (TheStub != null)
            {
                return TheStub;
            }

            // No stub was found so create a second level proxy instead
            return MessageResultProxy.CreateObjFromHandle(value);
        }
    }
}
