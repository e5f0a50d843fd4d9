using LorbeLia.Windows.Logic;

namespace LorbeLia.Windows.Services;

/// <summary>
/// A host set up with a new key: the form written, the new key's fingerprint, the key it replaced
/// and the folder holding the backup of the config files it changed (empty when none).
/// </summary>
internal sealed record SshProvisionedHost(SshHostForm Form, string NewKey, string OldKey, string BackupFolder);
