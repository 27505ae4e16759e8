/*
 * Declares a port interface for creating a command message from a command id and for sending a
 * message along with an IMessageResult that receives the outcome. It also declares the matching
 * Cdecl delegate types, which pass every object as a raw native handle.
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

            //Purpose: IPort
            //Parameter(s) :
            //Return: None
            public interface IPort : IDisposable
            {
                //Purpose: CreateCommand
                //Parameter(s) :
                //int commandId.
                //Return: IMessage
                Ixvera.IFace.Accessori.IMessage CreateCommand(int commandId);

                //Purpose: SendMessage
                //Parameter(s) :
                // Ixvera.IFace.Accessori.IMessage message,
                // Ixvera.IFace.Accessori.IMessageResult result.
                //Return: None
                void SendMessage(Ixvera.IFace.Accessori.IMessage message, Ixvera.IFace.Accessori.IMessageResult result);
            }

            /// <summary>
            /// Native form of CreateCommand; the new message comes back as a raw handle, not as an
            /// IMessage.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate IntPtr IPort_CreateCommandDelegate(IntPtr instance,int commandId);
            /// <summary>
            /// Both the message and the result receiver travel as native handles.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void IPort_SendMessageDelegate(IntPtr instance, IntPtr message, IntPtr result);
            /// <summary>
            /// Release callback signature; it receives only the native object pointer.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void IPort_OnReleaseDelegate(IntPtr instance);
        }
    }
}
