using System.Runtime.InteropServices;
using System;
using Ixvera.Proglibs.Dus;
namespace Ixvera
{
    namespace IFace
    {
        namespace Accessori
        {

            //Purpose: IMessage
            //Parameter(s) :
            //Return: None
            public interface IMessage : IDisposable
            {
                //Purpose: GetCommandId
                //Parameter(s) :
                //Return: int
                int GetCommandId();

                //Purpose: GetNumericParameter
                //Parameter(s) :
                //int parameterId.
                //Return: int
                int GetNumericParameter(int parameterId);

                //Purpose: GetBoolParameter
                //Parameter(s) :
                //int parameterId.
                //Return: System.Boolean
                System.Boolean GetBoolParameter(int parameterId);

                //Purpose: GetStringParameter
                //Parameter(s) :
                //int parameterId.
                //Return: System.String
                System.String GetStringParameter(int parameterId);

                //Purpose: GetOctetStringParameter
                //Parameter(s) :
                //int parameterId.
                //out int parameterSize
                //Return: Data
                Data GetOctetStringParameter(int parameterId, out int parameterSize);

                //Purpose: IsNullParameter
                //Parameter(s) :
                //int parameterId.
                //Return: System.Boolean
                System.Boolean IsNullParameter(int parameterId);

                //Purpose: SetNumericParameter
                //Parameter(s) :
                //int parameterId.
                //int parameterSize.
                //int value.
                //Return: None
                void SetNumericParameter(int parameterId, int parameterSize, int value);

                //Purpose: SetBoolParameter
                //Parameter(s) :
                //int parameterId.
                //int parameterSize.
                //System.Boolean value.
                //Return: None
                void SetBoolParameter(int parameterId, int parameterSize, System.Boolean value);

                //Purpose: SetStringParameter
                //Parameter(s) :
                //int parameterId.
                //System.String value.
                //Return: None
                void SetStringParameter(int parameterId, System.String value);

                //Purpose: SetOctetStringParameter
                //Parameter(s) :
                //int parameterId.
                //int parameterSize.
                //Data value.
                //Return: None
                void SetOctetStringParameter(int parameterId, int parameterSize, Data value);
            }

            /// <summary>
            /// All IMessage delegates use cdecl and take the native instance pointer first;
            /// parameterId is passed through unchanged.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate int IMessage_GetCommandIdDelegate(IntPtr instance);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate int IMessage_GetNumericParameterDelegate(IntPtr instance,int parameterId);
            /// <summary>
            /// Bool results cross as a byte rather than bool, which fixes them at one byte instead
            /// of relying on default bool marshaling, which uses four bytes.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate byte IMessage_GetBoolParameterDelegate(IntPtr instance,int parameterId);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate IntPtr IMessage_GetStringParameterDelegate(IntPtr instance,int parameterId);
            /// <summary>
            /// The octet string comes back as a bare pointer, so its length is returned separately
            /// through parameterSize.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate IntPtr IMessage_GetOctetStringParameterDelegate(IntPtr instance,int parameterId, out int parameterSize);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate byte IMessage_IsNullParameterDelegate(IntPtr instance,int parameterId);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void IMessage_SetNumericParameterDelegate(IntPtr instance,int parameterId,int parameterSize,int value);
            /// <summary>
            /// The bool value is passed as a byte, matching the getter, with parameterSize carried
            /// alongside as in SetNumericParameter.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void IMessage_SetBoolParameterDelegate(IntPtr instance,int parameterId,int parameterSize,byte value);
            /// <summary>
            /// The string is a raw pointer with no length, so its encoding and lifetime are settled
            /// by the caller's marshaling.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void IMessage_SetStringParameterDelegate(IntPtr instance,int parameterId,IntPtr value);
            /// <summary>
            /// Unlike the string setter, octet data carries an explicit parameterSize, since raw
            /// bytes may contain zeros and cannot rely on a terminator.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void IMessage_SetOctetStringParameterDelegate(IntPtr instance,int parameterId,int parameterSize,IntPtr value);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void IMessage_OnReleaseDelegate(IntPtr instance);
        }
    }
}
