using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Sound
{
    /// <summary>
    /// The codecs are imported under their Windows file names (<see cref="Constants"/>). On Linux
    /// those names are resolved to the system's shared libraries (Debian's libspeex1,
    /// libspeexdsp1 and libopus0) for every DllImport of this assembly, so any application or test
    /// that uses it loads the codecs without symlinks.
    /// </summary>
    internal static class NativeCodecLibraries
    {
        private static readonly Dictionary<string, string> m_linuxLibraryNames = new(StringComparer.OrdinalIgnoreCase)
        {
            [Constants.SpeexDllName] = "libspeex.so.1",
            [Constants.SpeexDspDllName] = "libspeexdsp.so.1",
            [Constants.OpusDllName] = "libopus.so.0",
        };

#pragma warning disable CA2255 // The resolver must be in place before the first codec call, whoever makes it.
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Register()
        {
            if (OperatingSystem.IsLinux())
            {
                NativeLibrary.SetDllImportResolver(typeof(NativeCodecLibraries).Assembly, Resolve);
            }
        }

        /// <summary>
        /// Returns zero for any other name, or when the library cannot be loaded, so the runtime
        /// falls back to its own probing.
        /// </summary>
        private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (m_linuxLibraryNames.TryGetValue(libraryName, out var linuxName)
                && NativeLibrary.TryLoad(linuxName, assembly, searchPath, out var handle))
            {
                return handle;
            }

            return IntPtr.Zero;
        }
    }
}
