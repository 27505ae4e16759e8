/*
 * Declares the managed entry points into the native accessori.common.dll, through which C# code
 * creates, reference-counts and calls native objects and helper string and data buffers. Every
 * object crosses the boundary as an opaque IntPtr, so the runtime does no lifetime tracking:
 * callers must balance references themselves. Each of the nine object kinds, from accessor to
 * message result, has the same six calls (add_ref, remove_ref, try_add_ref, construct, data and
 * is_local) plus its own operations. The construct calls take a delegates object and a release
 * callback, which hands managed callbacks to native code.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixvera.IFace.Accessori
{
    /// <summary>
    /// Static holder for a single compile-time constant; being internal, it is visible only inside
    /// this assembly.
    /// </summary>
    internal static class TargetCommLibType
    {
        /// <summary>
        /// As a const, the value is copied into every referencing call site at compile time, so a
        /// change here reaches only code that is recompiled against it.
        /// </summary>
        internal const int COMM_LIB_TYPE__LOCAL = 2;
    }

    /// <summary>
    /// Has no access modifier, so it is internal to this assembly; every member is a static extern
    /// P/Invoke declaration, so the class holds no state of its own.
    /// </summary>
    class CWrapper
    {
        /// <summary>
        /// The runtime loads the DLL on the first call to any declaration here, throwing
        /// DllNotFoundException if it cannot be found and EntryPointNotFoundException if an export
        /// is absent. The export is looked up by the method name itself, so renaming a method
        /// breaks its binding. Cdecl must match how the native functions were exported, since on
        /// x86 a mismatch leaves the stack unbalanced after each call. This call takes and returns
        /// raw pointers, so no string marshalling happens.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_string__construct(IntPtr handle);

        /// <summary>
        /// An IntPtr carries no ownership, so nothing on the managed side stops the same handle
        /// from being passed here twice or used after this call.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_string__destruct(IntPtr handle);

        /// <summary>
        /// Unlike strings, data buffers are released through a remove_ref call, so their release
        /// follows the same reference-count pattern as the object kinds below rather than a
        /// one-shot destruct.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_data__remove_ref(IntPtr handle);

        /// <summary>
        /// Length is a plain 32-bit int; no managed check stops a zero or negative length from
        /// reaching native code.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_data__construct(int length);

        /// <summary>
        /// The managed side does no range check against this length, so an element index passed to
        /// the get and set calls below goes straight to native code.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_data__get_length(IntPtr handle);

        /// <summary>
        /// Element and value are both int and only one element moves per call, so filling a buffer
        /// of length 100 costs 100 transitions into native code.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_data_set(IntPtr handle, int element, int value);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_data_get(IntPtr handle, int element);

        /// <summary>
        /// Takes no arguments and returns a raw pointer; the marshalling layer raises no exception
        /// for a zero result, so only a comparison with IntPtr.Zero by the caller can detect it.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_accessor__connect();

        /// <summary>
        /// The add_ref, remove_ref and try_add_ref triple recurs for every object kind below, and
        /// their int results are passed through unchanged with the meaning the native library gives
        /// them. Because an IntPtr keeps nothing alive, each reference taken must be balanced by a
        /// remove_ref on the same handle.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_accessor__add_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_accessor__remove_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_accessor__try_add_ref(IntPtr handle);

        /// <summary>
        /// Delegates marshalled here, onRelease among them, become native function pointers that
        /// stay valid only while the managed delegate objects are reachable. The caller must keep
        /// references to them for as long as native code may call back, or the garbage collector
        /// can reclaim them and a later callback crashes. The data pointer is passed through as a
        /// raw address.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_accessor__construct(IAccessorDelegates methods, IntPtr data, int language, IAccessor_OnReleaseDelegate onRelease);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_accessor__data(IntPtr handle);

        /// <summary>
        /// The language argument and the result are plain ints; the result is not converted to
        /// bool, so callers test it numerically, and the same holds for every is_local call below.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_accessor__is_local(IntPtr handle, int language);

        /// <summary>
        /// Client and clientName are raw pointers, so any name must already sit in native memory
        /// when this is called; the returned handle is a raw pointer under the same reference rules
        /// as the rest.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_accessor_open_session(IntPtr handle, IntPtr client, IntPtr clientName);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_session__add_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_session__remove_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_session__try_add_ref(IntPtr handle);

        /// <summary>
        /// The same delegate lifetime rule as for the accessor construct applies here and to every
        /// other construct call in this class.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_session__construct(ISessionDelegates methods, IntPtr data, int language, ISession_OnReleaseDelegate onRelease);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_session__data(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_session__is_local(IntPtr handle, int language);

        /// <summary>
        /// The deviceIp argument arrives as a pointer rather than a string, so the caller performs
        /// any string conversion and keeps that memory valid for the duration of the call.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_session_connect_service_control(IntPtr handle, int deviceId, IntPtr deviceIp);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_session_disconnect_service_control(IntPtr handle);

        /// <summary>
        /// The open_port, close_port and get_port calls all take an int type selector, and the
        /// managed side checks no range on it.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_session_open_port(IntPtr handle, int type);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_session_close_port(IntPtr handle, int type);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_session_engine_connection_available(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_session_set_epc(IntPtr handle, IntPtr epc);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_session_reset_epc(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_session_disconnect_sequence_starting(IntPtr handle);

        /// <summary>
        /// Returns a raw pointer; a zero result throws nothing here, so the caller has to check for
        /// it.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_session_get_port(IntPtr handle, int type);

        /// <summary>
        /// The eventId is an int and client a raw pointer; unsubscribe below takes only the session
        /// handle, so it carries no eventId with which to pick out a single subscription.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_session_subscribe(IntPtr handle, int eventId, IntPtr client);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_session_unsubscribe(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_session_close(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_port__add_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_port__remove_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_port__try_add_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_port__construct(IPortDelegates methods, IntPtr data, int language, IPort_OnReleaseDelegate onRelease);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_port__data(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_port__is_local(IntPtr handle, int language);

        /// <summary>
        /// The commandId is passed as a plain int with no managed validation, and the returned
        /// handle is a raw pointer under the usual reference rules.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_port_create_command(IntPtr handle, int commandId);

        /// <summary>
        /// Returns void, so any outcome of sending has to reach the caller through the result
        /// handle rather than through a return value.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_port_send_message(IntPtr handle, IntPtr message, IntPtr result);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_message__add_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_message__remove_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_message__try_add_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_message__construct(IMessageDelegates methods, IntPtr data, int language, IMessage_OnReleaseDelegate onRelease);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_message__data(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_message__is_local(IntPtr handle, int language);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_message_get_command_id(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_message_get_numeric_parameter(IntPtr handle, int parameterId);

        /// <summary>
        /// Declared as byte so the runtime reads a single byte; a bool return would by default be
        /// marshalled as a four-byte Win32 BOOL and misread a one-byte native value.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern byte accessori_message_get_bool_parameter(IntPtr handle, int parameterId);

        /// <summary>
        /// Returns a raw pointer that the runtime neither copies nor frees; turning it into a
        /// managed string needs a Marshal.PtrToString call matching the native encoding, and the
        /// memory's lifetime is governed by the native side.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_message_get_string_parameter(IntPtr handle, int parameterId);

        /// <summary>
        /// The size arrives through the out parameter, which the runtime passes as a pointer to an
        /// int; copying the bytes into a managed array needs both values, so a size of 16 means 16
        /// bytes read from the returned address.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_message_get_octet_string_parameter(IntPtr handle, int parameterId, out int parameterSize);

        /// <summary>
        /// Returned as a raw byte for the same reason as the bool getter above, so callers compare
        /// it with zero.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern byte accessori_message_is_null_parameter(IntPtr handle, int parameterId);

        /// <summary>
        /// The value is always marshalled as a 32-bit int, whatever parameterSize says.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_message_set_numeric_parameter(IntPtr handle, int parameterId, int parameterSize, int value);

        /// <summary>
        /// The bool is sent as a single byte with its size passed separately, avoiding the
        /// runtime's default four-byte bool marshalling.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_message_set_bool_parameter(IntPtr handle, int parameterId, int parameterSize, byte value);

        /// <summary>
        /// The string goes as a raw pointer, so the caller must place it in native memory first and
        /// free that memory afterwards; the runtime does neither here.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_message_set_string_parameter(IntPtr handle, int parameterId, IntPtr value);

        /// <summary>
        /// The octet string goes as a raw address plus a size, so the caller must have pinned or
        /// copied the bytes into native memory for the duration of the call; a 6-byte value needs
        /// parameterSize 6 and a pointer to 6 readable bytes.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_message_set_octet_string_parameter(IntPtr handle, int parameterId, int parameterSize, IntPtr value);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_event_client__add_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_event_client__remove_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_event_client__try_add_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_event_client__construct(IEventClientDelegates methods, IntPtr data, int language, IEventClient_OnReleaseDelegate onRelease);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_event_client__data(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_event_client__is_local(IntPtr handle, int language);

        /// <summary>
        /// The eventMessage argument is a raw handle, so the caller keeps its own reference valid
        /// across the call.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_event_client_event_notify(IntPtr handle, IntPtr eventMessage);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_epc__add_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_epc__remove_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_epc__try_add_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_epc__construct(IEpcDelegates methods, IntPtr data, int language, IEpc_OnReleaseDelegate onRelease);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_epc__data(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_epc__is_local(IntPtr handle, int language);

        /// <summary>
        /// The three epc calls below take only the handle, so they carry no payload beyond which
        /// call is made.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_epc_connect_sequence_complete(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_epc_disconnect_sequence_complete(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_epc_connection_error(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_monitor__add_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_monitor__remove_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_monitor__try_add_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_monitor__construct(IMonitorDelegates methods, IntPtr data, int language, IMonitor_OnReleaseDelegate onRelease);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_monitor__data(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_monitor__is_local(IntPtr handle, int language);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_monitor_confirmed(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_session_client__add_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_session_client__remove_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_session_client__try_add_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_session_client__construct(ISessionClientDelegates methods, IntPtr data, int language, ISessionClient_OnReleaseDelegate onRelease);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_session_client__data(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_session_client__is_local(IntPtr handle, int language);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_session_client_connected(IntPtr handle);

        /// <summary>
        /// The monitor argument is a raw handle, and the same applies to the synchronization
        /// variant below; the monitor kind above offers a confirmed call that takes such a handle.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_session_client_prepare_for_disconnect(IntPtr handle, IntPtr disconnectMonitor);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_session_client_prepare_for_synchronization(IntPtr handle, IntPtr synchronizeMonitor);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_message_result__add_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_message_result__remove_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_message_result__try_add_ref(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_message_result__construct(IMessageResultDelegates methods, IntPtr data, int language, IMessageResult_OnReleaseDelegate onRelease);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr accessori_message_result__data(IntPtr handle);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int accessori_message_result__is_local(IntPtr handle, int language);

        /// <summary>
        /// The reply is a raw handle, while message_failed below takes only the result handle, so a
        /// failure carries no reason through that call.
        /// </summary>
        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_message_result_reply_received(IntPtr handle, IntPtr reply);

        [DllImport("accessori.common.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void accessori_message_result_message_failed(IntPtr handle);
    }
}
