using System.Text.Json;

namespace LorbeLia.Windows.Interop;

/// <summary>
/// The one request/response channel to the native core. <paramref name="parameters"/> is null, an
/// anonymous object or a dictionary; the result is the reply's result element. Error replies are
/// thrown as <see cref="CoreException"/>.
/// </summary>
public interface ICoreCaller
{
    JsonElement Call(string method, object? parameters);
}
