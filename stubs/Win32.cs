// Stand-in for the declarations that the CsWin32 source generator would make from the Win32
// metadata; no registry here serves that generator. Only the members that App.OnLaunched calls.
using System.Runtime.InteropServices;

namespace Windows.Win32.UI.HiDpi
{
    /// <summary>
    /// A DPI awareness context handle as User32 takes it.
    /// </summary>
    internal readonly struct DPI_AWARENESS_CONTEXT
    {
        internal readonly nint Value;

        internal DPI_AWARENESS_CONTEXT(nint value) => Value = value;

        /// <summary>
        /// The documented pseudo-handle for system DPI awareness: ((DPI_AWARENESS_CONTEXT)-2).
        /// </summary>
        internal static readonly DPI_AWARENESS_CONTEXT DPI_AWARENESS_CONTEXT_SYSTEM_AWARE = new(-2);
    }
}

namespace Windows.Win32
{
    internal static class PInvoke
    {
        [DllImport("User32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetProcessDpiAwarenessContext(UI.HiDpi.DPI_AWARENESS_CONTEXT value);
    }
}
