// Stand-in for Google's OAuth 2.0 sign-in service and the Gmail REST server, for tests and local runs only.

using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using MimeKit;
using MimeKit.Utils;

namespace GoogleServer;

/// <summary>
/// Serves, on 127.0.0.1, the OAuth 2.0 endpoints (o/oauth2/v2/auth, token, revoke, oauth2/v2/userinfo)
/// and the Gmail endpoints (gmail/v1/users/{userId}/...) over a mailbox folder:
/// one subfolder per label, holding {messageId}.eml files.
/// </summary>
public sealed class GoogleServer : IDisposable
{
    private sealed class Grant(string email, string scope, string refreshToken)
    {
        public string Email { get; } = email;
        public string Scope { get; } = scope;
        public string RefreshToken { get; } = refreshToken;
        public volatile bool Revoked;
    }

    private sealed record AuthCode(string Email, string Scope, string RedirectUri);

    private sealed record Mail(string Id, string Path, List<string> Labels, DateTimeOffset Date);

    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    private readonly string _mailbox;
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, AuthCode> _codes = new();
    private readonly ConcurrentDictionary<string, Grant> _accessTokens = new();
    private readonly ConcurrentDictionary<string, Grant> _refreshTokens = new();

    public string Url { get; }

    /// <summary>When true, the authorization endpoint answers as if the user clicked "deny".</summary>
    public bool DenyAuthorization { get; set; }

    public GoogleServer(string mailboxFolder, int port = 0)
    {
        _mailbox = mailboxFolder;
        for (var attempt = 0; ; attempt++)
        {
            var p = port != 0 ? port : FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{p}/");
            try
            {
                _listener.Start();
                Url = $"http://127.0.0.1:{p}/";
                break;
            }
            catch (HttpListenerException) when (port == 0 && attempt < 10)
            {
                _listener.Prefixes.Clear();
            }
        }
        _ = Task.Run(AcceptLoop);
    }

    public void Dispose()
    {
        try { _listener.Close(); } catch (ObjectDisposedException) { }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            var req = ctx.Request;
            var path = req.Url!.AbsolutePath.TrimStart('/');
            var query = HttpUtility.ParseQueryString(req.Url.Query);
            var method = req.HttpMethod;
            if (path == "o/oauth2/v2/auth" && method == "GET") Authorize(query, res);
            else if (path == "token" && method == "POST") Token(await ReadFormAsync(req), res);
            else if (path == "revoke" && method is "GET" or "POST") Revoke(query["token"] ?? (await ReadFormAsync(req))["token"], res);
            else if (path == "oauth2/v2/userinfo" && method == "GET") UserInfo(req, res);
            else if (path.StartsWith("gmail/v1/users/", StringComparison.Ordinal) && method == "GET") Gmail(path.Split('/'), query, req, res);
            else GoogleError(res, 404, "Requested entity was not found.", "NOT_FOUND");
        }
        catch (Exception e)
        {
            try { GoogleError(res, 500, e.Message, "INTERNAL"); } catch { /* response already started */ }
        }
        finally
        {
            try { res.Close(); } catch { /* client went away */ }
        }
    }

    // ---- OAuth 2.0 ----

    private void Authorize(NameValueCollection query, HttpListenerResponse res)
    {
        // Google's consent screen is skipped here. The signed-in address is taken from login_hint,
        // which Google treats as optional but this stub requires, and the redirect is sent at
        // once.
        var redirectUri = query["redirect_uri"];
        var email = query["login_hint"];
        if (string.IsNullOrEmpty(redirectUri) || string.IsNullOrEmpty(email))
        {
            WriteJson(res, 400, new { error = "invalid_request", error_description = "Missing required parameter: " + (string.IsNullOrEmpty(redirectUri) ? "redirect_uri" : "login_hint") });
            return;
        }
        var state = query["state"];
        var scope = query["scope"] ?? "";
        string target;
        if (DenyAuthorization)
        {
            target = AppendQuery(redirectUri, "error", "access_denied");
        }
        else
        {
            var code = "4/" + RandomToken();
            _codes[code] = new AuthCode(email, scope, redirectUri);
            target = AppendQuery(AppendQuery(redirectUri, "code", code), "scope", scope);
        }
        if (state != null) target = AppendQuery(target, "state", state);
        res.Redirect(target);
    }

    /// <summary>
    /// client_id and client_secret are never read, while Google rejects a token request without
    /// valid client credentials. redirect_uri is compared only when sent, though Google requires it
    /// for a code exchange.
    /// </summary>
    private void Token(NameValueCollection form, HttpListenerResponse res)
    {
        Grant grant;
        switch (form["grant_type"])
        {
            case "authorization_code":
                if (form["code"] is not { } code || !_codes.TryRemove(code, out var auth))
                {
                    WriteJson(res, 400, new { error = "invalid_grant", error_description = "Malformed auth code." });
                    return;
                }
                if (form["redirect_uri"] is { } uri && uri != auth.RedirectUri)
                {
                    WriteJson(res, 400, new { error = "redirect_uri_mismatch", error_description = "Bad Request" });
                    return;
                }
                grant = new Grant(auth.Email, auth.Scope, "1//" + RandomToken());
                _refreshTokens[grant.RefreshToken] = grant;
                break;
            case "refresh_token":
                if (form["refresh_token"] is not { } refresh || !_refreshTokens.TryGetValue(refresh, out grant!) || grant.Revoked)
                {
                    WriteJson(res, 400, new { error = "invalid_grant", error_description = "Token has been expired or revoked." });
                    return;
                }
                break;
            default:
                WriteJson(res, 400, new { error = "unsupported_grant_type", error_description = "Invalid grant_type: " + form["grant_type"] });
                return;
        }
        // The token is reported as lasting 3599 seconds but never expires in this stub; only a
        // revoke ends it. Google's access tokens stop working once that time is up.
        var access = "ya29." + RandomToken();
        _accessTokens[access] = grant;
        WriteJson(res, 200, new
        {
            access_token = access,
            expires_in = 3599,
            refresh_token = form["grant_type"] == "authorization_code" ? grant.RefreshToken : null,
            scope = grant.Scope,
            token_type = "Bearer",
        });
    }

    private void Revoke(string? token, HttpListenerResponse res)
    {
        if (token == null
            || !(_accessTokens.TryGetValue(token, out var grant) || _refreshTokens.TryGetValue(token, out grant))
            || grant.Revoked)
        {
            WriteJson(res, 400, new { error = "invalid_token", error_description = "Token expired or revoked" });
            return;
        }
        grant.Revoked = true;
        WriteJson(res, 200, new { });
    }

    private void UserInfo(HttpListenerRequest req, HttpListenerResponse res)
    {
        if (Authenticate(req, res) is not { } grant) return;
        // Only email is returned, whereas Google's userinfo also carries fields such as id and
        // verified_email.
        WriteJson(res, 200, new { email = grant.Email });
    }

    private Grant? Authenticate(HttpListenerRequest req, HttpListenerResponse res)
    {
        var header = req.Headers["Authorization"];
        if (header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && _accessTokens.TryGetValue(header["Bearer ".Length..].Trim(), out var grant) && !grant.Revoked)
            return grant;
        GoogleError(res, 401, "Request had invalid authentication credentials.", "UNAUTHENTICATED");
        return null;
    }

    // ---- Gmail ----

    // segments: gmail, v1, users, {userId}, ...
    private void Gmail(string[] segments, NameValueCollection query, HttpListenerRequest req, HttpListenerResponse res)
    {
        // The userId segment is never checked, and granted scopes are never compared with the
        // call. Gmail accepts only "me" or the signed-in address and requires a Gmail scope.
        var rest = segments.Skip(4).ToArray();
        if (segments.Length < 5 || !(rest is ["profile"] or ["labels"] or ["messages"] or ["messages", _]))
        {
            GoogleError(res, 404, "Requested entity was not found.", "NOT_FOUND");
            return;
        }
        if (Authenticate(req, res) is not { } grant) return;
        var mails = LoadMailbox();
        switch (rest)
        {
            case ["profile"]:
                WriteJson(res, 200, new { emailAddress = grant.Email });
                break;
            case ["labels"]:
                // Every label id equals its name, and the system or user type is guessed from an
                // all-capital name. Gmail gives user labels generated ids distinct from their
                // names.
                IEnumerable<string> labels = Directory.Exists(_mailbox)
                    ? Directory.GetDirectories(_mailbox).Select(d => Path.GetFileName(d)).Order(StringComparer.Ordinal)
                    : [];
                WriteJson(res, 200, new
                {
                    labels = labels.Select(name => new
                    {
                        id = name,
                        name,
                        type = name.Any(char.IsLetter) && name == name.ToUpperInvariant() ? "system" : "user",
                        labelListVisibility = "labelShow",
                    }),
                });
                break;
            case ["messages"]:
                ListMessages(mails, query, res);
                break;
            case ["messages", var id]:
                id = Uri.UnescapeDataString(id);
                if (!mails.TryGetValue(id, out var mail))
                {
                    GoogleError(res, 404, "Requested entity was not found.", "NOT_FOUND");
                    return;
                }
                var bytes = File.ReadAllBytes(mail.Path);
                var raw = string.Equals(query["format"], "raw", StringComparison.OrdinalIgnoreCase)
                    ? Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_')
                    : null;
                // Only id and, for format=raw, raw are returned. Gmail's message resource also
                // holds threadId, labelIds and other fields in every format.
                WriteJson(res, 200, new { id = mail.Id, raw });
                break;
        }
    }

    private static void ListMessages(Dictionary<string, Mail> mails, NameValueCollection query, HttpListenerResponse res)
    {
        var labelIds = query.GetValues("labelIds") ?? [];
        var includeSpamTrash = string.Equals(query["includeSpamTrash"], "true", StringComparison.OrdinalIgnoreCase);
        // Only an after:yyyy-MM-dd term of q is honoured, and the page token is a plain offset.
        // Gmail applies its full search syntax, hands out opaque tokens and adds threadId to each
        // listed message.
        var after = ParseAfter(query["q"]);
        var offset = 0;
        if (query["pageToken"] is { } pageToken && !int.TryParse(pageToken, NumberStyles.None, CultureInfo.InvariantCulture, out offset))
        {
            GoogleError(res, 400, "Invalid pageToken", "INVALID_ARGUMENT");
            return;
        }
        var max = int.TryParse(query["maxResults"], out var m) && m > 0 ? Math.Min(m, 500) : 100;

        var matching = mails.Values
            .Where(x => labelIds.All(x.Labels.Contains))
            .Where(x => includeSpamTrash || !x.Labels.Any(l => l is "SPAM" or "TRASH" && !labelIds.Contains(l)))
            .Where(x => after == null || x.Date >= after)
            .OrderByDescending(x => x.Date).ThenByDescending(x => x.Id, StringComparer.Ordinal)
            .ToList();
        var page = matching.Skip(offset).Take(max).Select(x => new { id = x.Id }).ToList();
        WriteJson(res, 200, new
        {
            messages = page.Count > 0 ? page : null,  // Gmail leaves "messages" out when there are none
            nextPageToken = offset + max < matching.Count ? (offset + max).ToString(CultureInfo.InvariantCulture) : null,
        });
    }

    // "after:yyyy-MM-dd" (UTC midnight); other search terms are ignored.
    private static DateTimeOffset? ParseAfter(string? q)
    {
        foreach (var term in (q ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!term.StartsWith("after:", StringComparison.OrdinalIgnoreCase)) continue;
            if (DateTime.TryParseExact(term["after:".Length..], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                return new DateTimeOffset(day.Year, day.Month, day.Day, 0, 0, 0, TimeSpan.Zero);
        }
        return null;
    }

    // Read on every request: one subfolder per label, {messageId}.eml inside. A message id found in
    // several label folders is one message carrying all those labels.
    private Dictionary<string, Mail> LoadMailbox()
    {
        var result = new Dictionary<string, Mail>(StringComparer.Ordinal);
        if (!Directory.Exists(_mailbox)) return result;
        foreach (var dir in Directory.GetDirectories(_mailbox).Order(StringComparer.Ordinal))
        {
            var label = Path.GetFileName(dir);
            foreach (var file in Directory.GetFiles(dir, "*.eml"))
            {
                var id = Path.GetFileNameWithoutExtension(file);
                if (!result.TryGetValue(id, out var mail))
                    result[id] = mail = new Mail(id, file, [], ReadDate(file));
                mail.Labels.Add(label);
            }
        }
        return result;
    }

    // The Date header; the file's write time when it has none or it can't be read.
    private static DateTimeOffset ReadDate(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            var headers = HeaderList.Load(stream);
            if (headers[HeaderId.Date] is { } value && DateUtils.TryParse(value, out var date))
                return date;
        }
        catch (Exception e) when (e is IOException or FormatException) { }
        return new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero);
    }

    // ---- helpers ----

    private static async Task<NameValueCollection> ReadFormAsync(HttpListenerRequest req)
    {
        if (!req.HasEntityBody) return new NameValueCollection();
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        return HttpUtility.ParseQueryString(await reader.ReadToEndAsync());
    }

    private static string RandomToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');

    private static string AppendQuery(string uri, string name, string value) =>
        uri + (uri.Contains('?') ? "&" : "?") + name + "=" + Uri.EscapeDataString(value);

    private static void GoogleError(HttpListenerResponse res, int code, string message, string status) =>
        WriteJson(res, code, new { error = new { code, message, status } });

    private static void WriteJson(HttpListenerResponse res, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), Json);
        res.StatusCode = status;
        res.ContentType = "application/json; charset=UTF-8";
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes);
    }
}
