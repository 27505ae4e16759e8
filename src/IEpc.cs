/*
 * Declares the callback interface that reports when connect and disconnect sequences complete and
 * when a connection error occurs. It also declares Cdecl delegate types whose signatures match
 * native function pointers, and each of those takes the native object pointer as its first
 * argument.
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

            //Purpose: IEpc
            //Parameter(s) :
            //Return: None
            public interface IEpc : IDisposable
            {
                //Callback for ConnectSequence complete.
                //Purpose: ConnectSequenceComplete
                //Parameter(s) :
                //Return: None
                void ConnectSequenceComplete();

                //Callback for DisconnectSequence complete.
                //Purpose: DisconnectSequenceComplete
                //Parameter(s) :
                //Return: None
                void DisconnectSequenceComplete();

                /// <summary>
                /// Signals a connection error without passing any detail about it.
                /// </summary>
                void ConnectionError();
            }

            /// <summary>
            /// Native form of ConnectSequenceComplete; the only argument is the native object
            /// pointer.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void IEpc_ConnectSequenceCompleteDelegate(IntPtr instance);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void IEpc_DisconnectSequenceCompleteDelegate(IntPtr instance);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void IEpc_ConnectionErrorDelegate(IntPtr instance);
            /// <summary>
            /// Release callback signature; it receives only the native object pointer.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void IEpc_OnReleaseDelegate(IntPtr instance);
        }
    }
}
