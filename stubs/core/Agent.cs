// Replaces the AI-connector relay (the server behind the MCP endpoint, CORE-PROTOCOL §1.5, §7.20)
// with a small one kept on disk, in the account's sync store folder, agent/:
//   token.<client>.<device>.json  {hash: SHA-256 hex of the token, expires}; written by agent.connect (30 days)
//   requests/<id>.json            {client, token, repository: "owner/name"}: what a connector asks through
//                                 the relay; it expires 120 s after the file was written
//   responses/<id>.json           {id, state: done|failed|denied|expired|revoked, at, summary?}: the relay's answer
// A request reaches agent.next only when its token is this device's live token for its client.
// Approval reads the repository summary from the GitHub API (setting agent_github_api, default
// https://api.github.com) with the chosen API-key entry's secret: the secret goes to GitHub only,
// and only after the user approved; the connector gets the summary alone.
using System.Buffers.Text;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LorbeLia.Core;

sealed record AgentRequest(string Id, string File, string Client, string TokenHash, string Repository, long Expires);

static partial class Core
{
    const int AgentRequestTtlS = 120, AgentTokenDays = 30;
    static readonly string[] AgentClients = ["codex", "grok"];

    static readonly bool AgentArea = Area(("agent.next", AgentNext), ("agent.credentials", AgentCredentials),
        ("agent.approve", AgentApprove), ("agent.deny", AgentDeny), ("agent.connect", AgentConnect),
        ("agent.revoke", AgentRevoke));

    static string Relay(string account)
        => StoreIo(() => Directory.CreateDirectory(Path.Combine(AccountStore(account), "agent", "requests")).Parent!.FullName);

    static string TokenPath(string relay, string client)
        => Path.Combine(relay, $"token.{client}.{Convert.ToHexString(SubKey("device id"), 0, 8).ToLowerInvariant()}.json");

    static string TokenHash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();

    static string AgentClient(JsonObject p)
        => AgentClients.Contains(Str(p, "client")) ? Str(p, "client") : throw Bad("client must be codex or grok");

    /// <summary>This device's live token hash for a client; "" when there is none or it is past its 30 days.</summary>
    static string LiveToken(string relay, string client)
    {
        var path = TokenPath(relay, client);
        return File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject t && Long(t, "expires") > Now() ? Str(t, "hash") : "";
    }

    static List<AgentRequest> AgentRequests(string relay)
    {
        var list = new List<AgentRequest>();
        foreach (var f in new DirectoryInfo(Path.Combine(relay, "requests")).GetFiles("*.json").OrderBy(f => f.LastWriteTimeUtc))
        {
            JsonObject o;
            try { o = JsonNode.Parse(File.ReadAllText(f.FullName)) as JsonObject ?? new(); }
            catch (System.Text.Json.JsonException) { o = new(); }
            list.Add(new AgentRequest(Path.GetFileNameWithoutExtension(f.Name), f.FullName, Str(o, "client"),
                TokenHash(Str(o, "token")), Str(o, "repository"), new DateTimeOffset(f.LastWriteTimeUtc).ToUnixTimeSeconds() + AgentRequestTtlS));
        }
        return list;
    }

    static bool Mine(string relay, AgentRequest r) => AgentClients.Contains(r.Client) && r.TokenHash == LiveToken(relay, r.Client);

    static bool ValidRepository(string s) => s.Split('/') is [var owner, var name]
        && new[] { owner, name }.All(p => p.Length is > 0 and <= 100 && p is not ("." or "..")
            && p.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.'));

    /// <summary>Hands the relay its answer for a request and takes the request away.</summary>
    static void AgentRespond(string relay, AgentRequest r, string state, JsonObject? summary = null)
    {
        var dir = Directory.CreateDirectory(Path.Combine(relay, "responses")).FullName;
        var o = new JsonObject { ["id"] = r.Id, ["state"] = state, ["at"] = Now() };
        if (summary is not null) o["summary"] = summary;
        File.WriteAllText(Path.Combine(dir, r.Id + ".json"), o.ToJsonString());
        File.Delete(r.File);
    }

    static JsonNode AgentNext(JsonObject _)
    {
        var relay = Relay(SignedInAccount());
        V();
        return StoreIo(() =>
        {
            foreach (var r in AgentRequests(relay))
            {
                if (!Mine(relay, r))
                {
                    if (r.Expires + 3600 < Now()) File.Delete(r.File); // nobody took it within the hour
                    continue;
                }
                if (r.Expires <= Now()) AgentRespond(relay, r, "expired");
                else if (!ValidRepository(r.Repository)) AgentRespond(relay, r, "failed");
                else return new JsonObject
                {
                    ["request"] = new JsonObject { ["id"] = r.Id, ["client"] = r.Client, ["repository"] = r.Repository, ["expires"] = r.Expires },
                };
            }
            return new JsonObject();
        });
    }

    static IEnumerable<Entry> GitHubKeys(Vault v) => v.Entries.Where(e => !v.InTrash(e) && e.Kind == "apikey" && e.Password.Length > 0
        && Uri.TryCreate(e.Url.Trim(), UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && u.Host is "github.com" or "api.github.com");

    static JsonNode AgentCredentials(JsonObject _) => new JsonObject
    {
        ["entries"] = new JsonArray([.. GitHubKeys(V()).Select(e => (JsonNode?)new JsonObject { ["id"] = e.Id, ["title"] = e.Title })]),
    };

    /// <summary>The request named by id (the id of a request from agent.next).</summary>
    static AgentRequest FindRequest(string relay, JsonObject p)
    {
        var id = Str(p, "id");
        var r = StoreIo(() => AgentRequests(relay).Find(r => r.Id == id && Mine(relay, r)))
            ?? throw new CoreError("AGENT_EXPIRED", "the request is gone or its token was revoked");
        if (r.Expires > Now()) return r;
        StoreIo(() => { AgentRespond(relay, r, "expired"); return true; });
        throw new CoreError("AGENT_EXPIRED", "the request expired");
    }

    static JsonNode AgentApprove(JsonObject p)
    {
        var relay = Relay(SignedInAccount());
        var v = V();
        var r = FindRequest(relay, p);
        var key = GitHubKeys(v).FirstOrDefault(e => e.Id == Str(p, "credential_id")) ?? throw Bad("credential_id is not a GitHub API-key entry");
        var summary = ValidRepository(r.Repository) ? GitHubSummary(r.Repository, key.Password) : null;
        var state = summary is null ? "failed" : "done";
        StoreIo(() => { AgentRespond(relay, r, state, summary); return true; });
        return new JsonObject { ["state"] = state };
    }

    static JsonNode? AgentDeny(JsonObject p)
    {
        var relay = Relay(SignedInAccount());
        var r = FindRequest(relay, p);
        return StoreIo<JsonNode?>(() => { AgentRespond(relay, r, "denied"); return null; });
    }

    /// <summary>GET /repos/{owner}/{name} with the token; the summary fields, or null when the read failed.</summary>
    static JsonObject? GitHubSummary(string repository, string token)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var req = new HttpRequestMessage(HttpMethod.Get, Setting("agent_github_api").TrimEnd('/') + "/repos/" + repository);
            req.Headers.UserAgent.ParseAdd("LorbeLia");
            req.Headers.Accept.ParseAdd("application/vnd.github+json");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
            using var resp = http.Send(req);
            if (!resp.IsSuccessStatusCode || JsonNode.Parse(resp.Content.ReadAsStream()) is not JsonObject o) return null;
            var summary = new JsonObject();
            foreach (var k in new[] { "full_name", "description", "html_url", "default_branch", "language", "private",
                         "stargazers_count", "forks_count", "open_issues_count", "pushed_at" })
                summary[k] = o[k]?.DeepClone();
            return summary;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or FormatException
            or System.Text.Json.JsonException or InvalidOperationException or IOException)
        {
            return null;
        }
    }

    static JsonNode AgentConnect(JsonObject p)
    {
        var client = AgentClient(p);
        var relay = Relay(SignedInAccount());
        V();
        var token = "lla_" + Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var expires = Now() + AgentTokenDays * 86400L;
        StoreIo(() =>
        {
            File.WriteAllText(TokenPath(relay, client), new JsonObject { ["hash"] = TokenHash(token), ["expires"] = expires }.ToJsonString());
            return true;
        });
        return new JsonObject { ["token"] = token, ["expires"] = expires };
    }

    static JsonNode? AgentRevoke(JsonObject p)
    {
        var client = AgentClient(p);
        var relay = Relay(SignedInAccount());
        return StoreIo<JsonNode?>(() =>
        {
            var pending = AgentRequests(relay).Where(r => r.Client == client && Mine(relay, r)).ToList();
            File.Delete(TokenPath(relay, client));
            foreach (var r in pending) AgentRespond(relay, r, "revoked");
            return null;
        });
    }
}
