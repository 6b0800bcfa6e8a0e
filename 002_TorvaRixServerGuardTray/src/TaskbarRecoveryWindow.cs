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
        // Windows gives every process the same id for this name, so it matches the message
        // Explorer broadcasts when the taskbar is recreated. Off Windows there is no Explorer and
        // no user32, so no message id (-1) matches.
        _taskbarCreatedMessage = OperatingSystem.IsWindows() ? RegisterWindowMessage("TaskbarCreated") : -1;
        // Mono's X11 backend cannot create a window without a caption.
        CreateHandle(new CreateParams { Caption = string.Empty });
    }

    protected override void WndProc(ref Message message)
    {
        if (message.Msg == _taskbarCreatedMessage)
        {
            _onTaskbarCreated();
        }
        base.WndProc(ref message);
    }

    public void Dispose()
    {
        if (Handle != IntPtr.Zero)
        {
            DestroyHandle();
        }
    }
}
