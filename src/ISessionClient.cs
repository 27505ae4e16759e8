/*
 * Declares the session client interface that native code calls when a connection is made and when
 * the client must prepare for a disconnect or a synchronization. The preparation calls hand the
 * client an IMonitor. The file also declares Cdecl delegate types that match the native callback
 * signatures.
 */
using System.Runtime.InteropServices;
using System;
using Ixvera.Proglibs.Dus;
namespace Ixvera
{
    namespace IFace
    {
        namespace Accessori
        {

            //Purpose: ISessionClient
            //Parameter(s) :
            //Return: None
            public interface ISessionClient : IDisposable
            {
                //Purpose: Connected
                //Parameter(s) :
                //Return: None
                void Connected();

                //Purpose: PrepareForDisconnect
                //Parameter(s) :
                // Ixvera.IFace.Accessori.IMonitor disconnectMonitor.
                //Return: None
                void PrepareForDisconnect(Ixvera.IFace.Accessori.IMonitor disconnectMonitor);

                //Purpose: PrepareForSynchronization
                //Parameter(s) :
                // Ixvera.IFace.Accessori.IMonitor synchronizeMonitor.
                //Return: None
                void PrepareForSynchronization(Ixvera.IFace.Accessori.IMonitor synchronizeMonitor);
            }

            /// <summary>
            /// Native form of Connected; it takes only the native object pointer.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void ISessionClient_ConnectedDelegate(IntPtr instance);
            /// <summary>
            /// The monitor arrives as a native handle; the stub converts it to an IMonitor before
            /// calling the C# client.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void ISessionClient_PrepareForDisconnectDelegate(IntPtr instance, IntPtr disconnectMonitor);
            /// <summary>
            /// Same shape as the disconnect callback, with the synchronization monitor as a raw
            /// handle.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void ISessionClient_PrepareForSynchronizationDelegate(IntPtr instance, IntPtr synchronizeMonitor);
            /// <summary>
            /// Release callback signature, which the stub registers when it constructs a native
            /// session client.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void ISessionClient_OnReleaseDelegate(IntPtr instance);
        }
    }
}
