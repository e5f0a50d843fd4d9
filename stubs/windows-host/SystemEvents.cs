// Stands in for Microsoft.Win32.SystemEvents (Windows Desktop) on Linux: session-switch and
// power-mode events. Nothing here reports them, so the events never fire.
namespace Microsoft.Win32;

public static class SystemEvents
{
    public static event SessionSwitchEventHandler? SessionSwitch { add { } remove { } }
    public static event PowerModeChangedEventHandler? PowerModeChanged { add { } remove { } }
}

public delegate void SessionSwitchEventHandler(object sender, SessionSwitchEventArgs e);

public delegate void PowerModeChangedEventHandler(object sender, PowerModeChangedEventArgs e);

public class SessionSwitchEventArgs(SessionSwitchReason reason) : EventArgs
{
    public SessionSwitchReason Reason { get; } = reason;
}

public class PowerModeChangedEventArgs(PowerModes mode) : EventArgs
{
    public PowerModes Mode { get; } = mode;
}

public enum SessionSwitchReason { ConsoleDisconnect = 2, RemoteDisconnect = 4, SessionLogoff = 6, SessionLock = 7, SessionUnlock = 8 }

public enum PowerModes { Resume = 1, Suspend = 3 }
