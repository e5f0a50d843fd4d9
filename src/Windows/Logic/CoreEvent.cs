/*
 * Turns one pushed core event, given as JSON text or as an already parsed element, into a typed
 * record. Parse reads the type field and picks a subtype by exact name or by the update. prefix.
 * It fills that subtype's own fields, then sets Type and Id on it with a with-expression. Unknown
 * names, non-object JSON and unparsable text all become UnknownEvent, so the UI keeps running.
 */
namespace LorbeLia.Windows.Logic;

using System.Text.Json;

/// <summary>
/// 核心推送事件的基类。
/// </summary>
public abstract record CoreEvent
{
    /// <summary>
    /// The parser fills Type from the JSON type field, except for non-object input, where it stays
    /// empty. LogLine joins Type and a non-empty Id with one space, so "vault.changed" with id "a1"
    /// gives "vault.changed a1".
    /// </summary>
    public string Type { get; init; } = "";

    /// <summary>事件 id;可能为空。</summary>
    public string? Id { get; init; }

    /// <summary>写日志用的一行（绝不含密钥/口令）。</summary>
    public string LogLine => string.IsNullOrEmpty(Id) ? Type : $"{Type} {Id}";
}

public sealed record CoreStartedEvent : CoreEvent;
public sealed record UpdateEvent : CoreEvent
{
    public string VersionName { get; init; } = "";
    public bool Mandatory { get; init; }
    public string Code { get; init; } = "";
}

/// <summary>条目库变更(<c>vault.changed</c>)。</summary>
public sealed record VaultChangedEvent : CoreEvent
{
    public string Reason { get; init; } = "";
}

/// <summary>条目库锁定(<c>vault.locked</c>)。</summary>
public sealed record VaultLockedEvent : CoreEvent
{
    public string Reason { get; init; } = "";
}

/// <summary>一次 SSH 使用记录(<c>ssh.used</c>/<c>ssh.refused</c> 形状相同)。照单转发核心的字段。</summary>
public sealed record SshUsedEvent : CoreEvent
{
    /// <summary>
    /// The default is built from a default JsonElement, whose ValueKind is Undefined.
    /// </summary>
    public SshUse Use { get; init; } = SshUse.FromJson(default);
    public int Suppressed { get; init; }
}

/// <summary>密钥加载状态变了(<c>state</c>/<c>count</c>/<c>keys_state</c>/<c>reason</c>/<c>expires_at</c>)。</summary>
public sealed record SshKeysEvent : CoreEvent
{
    public string State { get; init; } = "";
    public int Count { get; init; }
    public string KeysState { get; init; } = "";
    public string Reason { get; init; } = "";
    public long ExpiresAt { get; init; }
}

/// <summary>连过来借用的软件的进程名(<c>ssh.keys_needed</c>)。是进程名,本身就是隐私数据。</summary>
public sealed record SshKeysNeededEvent : CoreEvent
{
    public IReadOnlyList<SshProc> Client { get; init; } = Array.Empty<SshProc>();
}

/// <summary>ssh 代理状态(<c>ssh.agent</c>)。</summary>
public sealed record SshAgentEvent : CoreEvent
{
    public string State { get; init; } = "";
    public string Pipe { get; init; } = "";
    public string Error { get; init; } = "";
}

/// <summary>不认识的事件:UI 不崩;前向兼容。</summary>
public sealed record UnknownEvent : CoreEvent;

/// <summary>把一条核心事件 JSON 译成 <c>CoreEvent</c>。</summary>
public static class CoreEventParser
{
    /// <summary>对已经解析好的 JSON 值做分类（调用方编的事件也走这条）。</summary>
    public static CoreEvent Parse(JsonElement e)
    {
        // Returns before the with-expression, so non-object input such as an array or a string
        // yields UnknownEvent with an empty Type and a null Id.
        if (e.ValueKind != JsonValueKind.Object) return new UnknownEvent();
        var type = JsonRead.Str(e, "type");
        // An empty id is turned into null below, so consumers only need a null check.
        string? id = JsonRead.Str(e, "id");
        // Exact names are matched first, and the update. prefix guard applies only to names not
        // listed. For example, "update.available" becomes UpdateEvent, while any other unlisted
        // name falls to UnknownEvent.
        CoreEvent ev = type switch
        {
            "core.started" => new CoreStartedEvent(),
            "vault.changed" => new VaultChangedEvent { Reason = Str("reason") },
            "vault.locked" => new VaultLockedEvent { Reason = Str("reason") },
            "ssh.used" or "ssh.refused" => new SshUsedEvent
            {
                Use = SshUse.FromJson(e),
                Suppressed = (int)JsonRead.Long(e, "suppressed"),
            },
            "ssh.keys" => new SshKeysEvent
            {
                State = Str("state"),
                Count = (int)JsonRead.Long(e, "count"),
                KeysState = Str("keys_state"),
                Reason = Str("reason"),
                ExpiresAt = JsonRead.Long(e, "expires_at"),
            },
            "ssh.keys_needed" => new SshKeysNeededEvent { Client = SshText.Procs(e) },
            "ssh.agent" => new SshAgentEvent
            {
                State = Str("state"),
                Pipe = Str("pipe"),
                Error = Str("error"),
            },
            _ when type.StartsWith("update.", StringComparison.Ordinal)
                => new UpdateEvent
                {
                    VersionName = Str("version_name"),
                    Mandatory = JsonRead.Bool(e, "mandatory"),
                    Code = Str("code"),
                },
            _ => new UnknownEvent(),
        };
        // 把分类出的字段和通用字段都并进去
        return ev with
        {
            Type = type,
            Id = string.IsNullOrEmpty(id) ? null : id,
        };

        // Local helper so that each field read is shorthand for reading a string from the same
        // element e.
        string Str(string name) => JsonRead.Str(e, name);
    }

    /// <summary>从 JSON 文本解析（逐行 NDJSON 时用）。</summary>
    public static CoreEvent Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return Parse(doc.RootElement);
        }
        catch (JsonException)
        {
            // Only JsonException is caught, so malformed text becomes UnknownEvent while any other
            // exception propagates.
            return new UnknownEvent();
        }
    }
}
