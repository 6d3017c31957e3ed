using System;
using System.IO;

namespace System.Runtime.CompilerServices
{
    // .NET Framework 4.8 lacks this attribute; the compiler only needs its name.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace SolleTec.Tests
{
    /// <summary>
    /// Under Mono, HKEY_LOCAL_MACHINE lives in the folder MONO_REGISTRY_PATH names and
    /// LocalApplicationData in XDG_DATA_HOME. Both point at one temporary folder before any test
    /// runs, and the folder is removed at the end, so registry values and per-user data the tests
    /// write stay out of the machine's own.
    /// </summary>
    internal static class MonoTestFolders
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Redirect()
        {
            string root = Path.Combine(Path.GetTempPath(), "solletec-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "local"));
            EventHandler remove = (s, e) =>
            {
                if (Directory.Exists(root)) Directory.Delete(root, true);
            };
            // The tests run in their own application domain, which is unloaded at the end.
            AppDomain.CurrentDomain.DomainUnload += remove;
            AppDomain.CurrentDomain.ProcessExit += remove;
        }
    }
}
