using System.Text.Json;

namespace LorbeLia.Windows.Interop;

/// <summary>An error reply from the core: its code, message, retry-after seconds and details.</summary>
public class CoreException : Exception
{
    public CoreException(string code, string message, int retryAfterSeconds = 0, JsonElement details = default)
        : base(message)
    {
        Code = code;
        RetryAfterSeconds = retryAfterSeconds;
        Details = details;
    }

    public string Code { get; }
    public JsonElement Details { get; }
    public int RetryAfterSeconds { get; }
}

/// <summary>The device key file is unreadable or corrupt (thrown by DpapiKeyStore).</summary>
public sealed class DevKeyException : Exception
{
    public DevKeyException(string message) : base(message) { }
}
