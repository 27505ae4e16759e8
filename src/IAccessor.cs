using System.Runtime.InteropServices;
using System;
using Ixvera.Proglibs.Dus;
namespace Ixvera
{
    namespace IFace
    {
        namespace Accessori
        {

            //Purpose: IAccessor
            //Parameter(s) :
            //Return: None
            public interface IAccessor : IDisposable
            {
                //Open a new session and setup a proper IPROF session ID.
                //Purpose: OpenSession
                //Parameter(s) :
                //SessionClient handler.
                //string clientName.
                //Return: ISession
                ISession OpenSession(ISessionClient client, System.String clientName);
            }

            /// <summary>
            /// Native signature for OpenSession: cdecl, with the native instance pointer first. The
            /// client and clientName arrive as raw pointers, so marshaling them is left to the
            /// caller.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate IntPtr IAccessor_OpenSessionDelegate(IntPtr instance,IntPtr client,IntPtr clientName);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void IAccessor_OnReleaseDelegate(IntPtr instance);
        }
    }
}
