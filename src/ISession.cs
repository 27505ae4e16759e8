using System.Runtime.InteropServices;
using System;
using Ixvera.Proglibs.Dus;
namespace Ixvera
{
    namespace IFace
    {
        namespace Accessori
        {
            /// <summary>
            /// The delegates below pass PortType as a plain int, so each member's position fixes
            /// its value. Reordering or inserting members changes what is sent.
            /// </summary>
            public enum PortType
            {
                /// <summary>
                /// Admin is 0, the first value and the default for an unset PortType.
                /// </summary>
                Admin,
                Pjob,
                Sjob,
                Snmp,
                Event,
                Ui,
                Video,
                /// <summary>
                /// Trans is 7; adding new members after it keeps existing values in place.
                /// </summary>
                Trans,
            }

            //Purpose: ISession
            //Parameter(s) :
            //Return: None
            public interface ISession : IDisposable
            {
                //Do what is needed before service starts, e.g. allocating resources.
                //Purpose: ConnectServiceControl
                //Parameter(s) :
                //int deviceId.
                //System.String deviceIp.
                //Return: None
                void ConnectServiceControl(int deviceId, System.String deviceIp);

                //Wait for service to stop, and close down all connections.
                //Purpose: DisconnectServiceControl
                //Parameter(s) :
                //Return: None
                void DisconnectServiceControl();

                //RequestEngine for open port channel.
                //Purpose: OpenPort
                //Parameter(s) :
                // PortType type.
                //Return: None
                void OpenPort(PortType type);

                //Purpose: ClosePort
                //Parameter(s) :
                // PortType type.
                //Return: None
                void ClosePort(PortType type);

                //Engine says it is alive.
                //Purpose: EngineConnectionAvailable
                //Parameter(s) :
                //Return: None
                void EngineConnectionAvailable();

                //Callback for SetEpc.
                //Purpose: SetEpc
                // Ixvera.IFace.Accessori.IEpc epc.
                //Return: None
                void SetEpc(Ixvera.IFace.Accessori.IEpc epc);

                //Callback for ResetEpc.
                //Purpose: ResetEpc
                //Parameter(s) :
                //Return: None
                void ResetEpc();

                //Purpose: DisconnectSequenceStarting
                //Parameter(s) :
                //Return: None
                void DisconnectSequenceStarting();

                //Purpose: GetPort
                //Parameter(s) :
                // PortType type.
                //Return: IPort
                Ixvera.IFace.Accessori.IPort GetPort(PortType type);

                //Purpose: Subscribe
                //Parameter(s) :
                //int eventId.
                // Ixvera.IFace.Accessori.IEventClient client.
                //Return: None
                void Subscribe(int eventId, Ixvera.IFace.Accessori.IEventClient client);

                //Purpose: Unsubscribe
                //Parameter(s) :
                //Return: None
                void Unsubscribe();

                //Close the session
                //Purpose: Close
                //Parameter(s) :
                //Return: None
                void Close();
            }

            /// <summary>
            /// deviceIp crosses as a raw string pointer, so its marshaling is the caller's job;
            /// deviceId is passed as a plain int.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void ISession_ConnectServiceControlDelegate(IntPtr instance,int deviceId,IntPtr deviceIp);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void ISession_DisconnectServiceControlDelegate(IntPtr instance);
            /// <summary>
            /// type is the PortType cast to int, from Admin = 0 through Trans = 7.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void ISession_OpenPortDelegate(IntPtr instance,int type);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void ISession_ClosePortDelegate(IntPtr instance,int type);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void ISession_EngineConnectionAvailableDelegate(IntPtr instance);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void ISession_SetEpcDelegate(IntPtr instance,IntPtr epc);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void ISession_ResetEpcDelegate(IntPtr instance);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void ISession_DisconnectSequenceStartingDelegate(IntPtr instance);
            /// <summary>
            /// Returns the port as a raw native pointer that the caller has to wrap as an IPort.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate IntPtr ISession_GetPortDelegate(IntPtr instance,int type);
            /// <summary>
            /// The event client crosses as a raw pointer next to the int eventId.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void ISession_SubscribeDelegate(IntPtr instance,int eventId,IntPtr client);
            /// <summary>
            /// Unsubscribe takes neither an event id nor a client, unlike Subscribe.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void ISession_UnsubscribeDelegate(IntPtr instance);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void ISession_CloseDelegate(IntPtr instance);
            /// <summary>
            /// If this delegate is handed to native code as a function pointer, it has to stay
            /// referenced for as long as native code may call it.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void ISession_OnReleaseDelegate(IntPtr instance);
        }
    }
}
