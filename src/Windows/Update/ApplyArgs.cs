/*
 * Record holding a process id, a target and a start-minimized flag (false by default).
 */
namespace LorbeLia.Windows.Update;

public sealed record ApplyArgs(int Pid, string Target, bool StartMinimized = false);
