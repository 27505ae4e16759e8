/*
 * Static entry points over the accessor wrappers: Connect wraps a native accessor handle in an
 * AccessorProxy, RegisterServer stores a stub handle for a local IAccessor in AccessorStub.Handle,
 * and UnregisterServer forces a garbage collection before removing the reference on that stored
 * handle.
 */
namespace Ixvera.IFace.Accessori
{
    using System;

    public sealed class AccessorConnector
    {
        // Static methods
        private static IAccessor ConnectImpl()
        {
            IntPtr TheProxy = CWrapper.accessori_accessor__connect();
            IAccessor TheReturnValue = AccessorProxy.CreateObjFromHandle(TheProxy);
            // The proxy holds its own reference, so the reference returned by connect is dropped
            // here.
            CWrapper.accessori_accessor__remove_ref(TheProxy);
            return TheReturnValue;
        }

        private static void RegisterServerImpl(IAccessor serverInstance)
        {
            AccessorStub.Handle = AccessorStub.CreateHandle(serverInstance);
        }

        private static void UnregisterServerImpl()
        {
            GC.Collect();
            CWrapper.accessori_accessor__remove_ref(AccessorStub.Handle);
        }

        public static IAccessor Connect()
        {
            return ConnectImpl();
        }

        public static void RegisterServer(IAccessor serverInstance)
        {
            RegisterServerImpl(serverInstance);
        }

        public static void UnregisterServer()
        {
            UnregisterServerImpl();
        }
    }
}
