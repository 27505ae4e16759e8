/*
 * Declares the interface that receives event notifications as messages, plus the Cdecl delegate
 * types used to call it from native code.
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

            //Purpose: IEventClient
            //Parameter(s) :
            //Return: None
            public interface IEventClient : IDisposable
            {
                void EventNotify( Ixvera.IFace.Accessori.IMessage eventMessage);
            }

            /// <summary>
            /// Native form of EventNotify: the message arrives as a raw handle, not as an IMessage.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void IEventClient_EventNotifyDelegate(IntPtr instance,IntPtr eventMessage);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void IEventClient_OnReleaseDelegate(IntPtr instance);
        }
    }
}
