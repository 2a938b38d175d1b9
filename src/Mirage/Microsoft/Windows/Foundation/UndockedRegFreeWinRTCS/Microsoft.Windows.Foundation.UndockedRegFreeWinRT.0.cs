/*
 * Binds the Windows App Runtime export WindowsAppRuntime_EnsureIsLoaded through P/Invoke, and the
 * native call returns an int.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using System.Runtime.InteropServices;

    internal static class NativeMethods
    {
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Match native API name.")]
[System.Runtime.InteropServices.DllImport(@"Microsoft.WindowsAppRuntime.dll", 
            EntryPoint = "WindowsAppRuntime_EnsureIsLoaded",
            CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
