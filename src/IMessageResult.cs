using System.Runtime.InteropServices;
using System;
using Ixvera.Proglibs.Dus;
namespace Ixvera
{
    namespace IFace
    {
        namespace Accessori
        {

            //Purpose: IMessageResult
            //Parameter(s) :
            //Return: None
            public interface IMessageResult : IDisposable
            {
                //Is called when the reply of a message is received.
                //Purpose: ReplyReceived
                //Parameter(s) :
                //Return: None
                void ReplyReceived( Ixvera.IFace.Accessori.IMessage reply);

                //Is called when the message is failed.
                //Purpose: MessageFailed
                //Parameter(s) :
                //Return: None
                void MessageFailed();
            }

            /// <summary>
            /// The reply comes as a raw native pointer, so wrapping it as an IMessage is the
            /// receiver's job.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void IMessageResult_ReplyReceivedDelegate(IntPtr instance,IntPtr reply);
            /// <summary>
            /// MessageFailed takes only the instance pointer, so no reason for the failure crosses
            /// this boundary.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void IMessageResult_MessageFailedDelegate(IntPtr instance);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void IMessageResult_OnReleaseDelegate(IntPtr instance);
        }
    }
}
