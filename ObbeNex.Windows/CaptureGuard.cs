using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ObbeNex.Windows;

/// <summary>
/// Keeps a window out of screenshots, recordings and screen sharing through its display affinity.
/// Enable needs the native handle, so it is called once the window's source is initialized.
/// </summary>
public sealed class CaptureGuard
{
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    private readonly Window _window;

    public CaptureGuard(Window window)
    {
        _window = window ?? throw new ArgumentNullException(nameof(window));
    }

    private IntPtr Handle => new WindowInteropHelper(_window).Handle;

    public void Enable()
    {
        if (!SetWindowDisplayAffinity(Handle, WDA_EXCLUDEFROMCAPTURE))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows refused to exclude this window from screen capture.");
    }

    /// <summary>
    /// Throws unless the window is still excluded from capture.
    /// </summary>
    public void Verify()
    {
        if (!GetWindowDisplayAffinity(Handle, out uint affinity) || affinity != WDA_EXCLUDEFROMCAPTURE)
            throw new InvalidOperationException("Screen capture protection is not active for this window.");
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowDisplayAffinity(IntPtr hWnd, out uint pdwAffinity);
}
