/*
 * Creates a hidden top-level window that runs the given callback whenever Explorer broadcasts the
 * registered TaskbarCreated message.
 */
using System.Runtime.InteropServices;

namespace TorvaRix.ServerGuard.Tray;

internal sealed class TaskbarRecoveryWindow : NativeWindow, IDisposable
{
    private readonly int _taskbarCreatedMessage;
    private readonly Action _onTaskbarCreated;

    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string message);

    public TaskbarRecoveryWindow(Action onTaskbarCreated)
    {
        _onTaskbarCreated = onTaskbarCreated;
        // Explorer and its TaskbarCreated broadcast exist only on Windows; elsewhere no window is made.
        if (!OperatingSystem.IsWindows()) return;
        // The system returns the same id to every caller that registers this string, so WndProc
        // can recognise the broadcast by comparing against it.
        _taskbarCreatedMessage = RegisterWindowMessage("TaskbarCreated");
        CreateHandle(new CreateParams());
    }

    protected override void WndProc(ref Message message)
    {
        if (message.Msg == _taskbarCreatedMessage)
        {
            _onTaskbarCreated();
        }
        // Every message, including TaskbarCreated, still gets default processing after the
        // callback.
        base.WndProc(ref message);
    }

    public void Dispose()
    {
        // Handle is zero if the constructor skipped creation or the window was already destroyed,
        // so a second Dispose does nothing.
        if (Handle != IntPtr.Zero)
        {
            DestroyHandle();
        }
    }
}
