using System.Runtime.InteropServices;
using System;
using Ixvera.Proglibs.Dus;
namespace Ixvera
{
    namespace IFace
    {
        namespace Accessori
        {

            //Purpose: IMonitor
            //Parameter(s) :
            //Return: None
            public interface IMonitor : IDisposable
            {
                //Used to acknowledge receiving a message concerning the preparation for disconnect
                //Purpose: Confirmed
                //Parameter(s) :
                //Return: None
                void Confirmed();
            }

            /// <summary>
            /// Confirmed takes only the instance pointer; the acknowledgement carries no data
            /// beyond the fact that the call happened.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void IMonitor_ConfirmedDelegate(IntPtr instance);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void IMonitor_OnReleaseDelegate(IntPtr instance);
        }
    }
}
