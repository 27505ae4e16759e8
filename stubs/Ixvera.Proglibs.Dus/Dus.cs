// Stand-in for the maker's Ixvera.Proglibs.Dus trace library, which no registry serves:
// only the members the Accessori binding calls.
using System;
using System.Diagnostics;

namespace Ixvera.Proglibs.Dus
{
    public static class Dus
    {
        public static void Trace3(string message)
        {
            Trace.WriteLine(message);
        }

        public static void Trace3(string message, string moduleName)
        {
            Trace.WriteLine(message, moduleName);
        }

        // Never throws: the proxies call it from their finalizers.
        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                Console.Error.WriteLine(message);
            }
        }

        public static void Assert(bool condition, string message, string moduleName)
        {
            if (!condition)
            {
                Console.Error.WriteLine(moduleName + ": " + message);
            }
        }
    }
}
