/*
 * Runs when the module loads, through ModuleInitializer, before other code in the assembly. It
 * points the Windows App SDK runtime at the app's base directory through an environment variable
 * and then makes sure the runtime is loaded.
 */
namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    using System.Runtime.CompilerServices;
    using System;
    using System.Diagnostics.CodeAnalysis;

    internal class AutoInitialize
    {
        [ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
	using System;

	internal class AutoInitialize
	{
		internal static void AccessWindowsAppSDK()
		{
			Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
			NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
		}
	}
}
