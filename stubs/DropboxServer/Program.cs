// Stand-in for Dropbox's servers: /2/files/download and /oauth2/token for one account folder, which
// holds account.json (app key and secret, refresh token, access tokens with their expiry) and files/.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

// Serves requests one at a time until killed: a download succeeds for a known, unexpired token,
// and a refresh adds a new four-hour token to the in-memory list. Unlike Dropbox, which requires
// grant_type=refresh_token, this stub never checks grant_type.
var account = JsonNode.Parse(File.ReadAllText(Path.Combine(args[1], "account.json")))!;
var accessTokens = account["access_tokens"]!.AsObject();
var listener = new HttpListener();
listener.Prefixes.Add(args[0]);
listener.Start();
Console.WriteLine("Listening");
while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    var (status, body) = Error(404, "not_found");
    if (request.Url!.AbsolutePath == "/2/files/download")
    {
        var accessToken = request.Headers["Authorization"]?.Replace("Bearer ", "") ?? "";
        var path = (string?)JsonNode.Parse(request.Headers["Dropbox-API-Arg"] ?? "{}")?["path"] ?? "";
        var file = Path.Combine(args[1], "files", path.TrimStart('/'));
        if (!accessTokens.ContainsKey(accessToken))
            (status, body) = Error(401, "invalid_access_token");
        else if (accessTokens[accessToken]!.GetValue<DateTimeOffset>() < DateTimeOffset.UtcNow)
            (status, body) = Error(401, "expired_access_token");
        else if (!File.Exists(file))
            (status, body) = Error(409, "path/not_found");
        else
            (status, body) = (200, File.ReadAllBytes(file));
    }
    else if (request.Url.AbsolutePath == "/oauth2/token")
    {
        var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
        if (form["client_id"] != (string?)account["app_key"] || form["client_secret"] != (string?)account["app_secret"])
            (status, body) = Answer(400, new() { ["error"] = "invalid_client" });
        else if (form["refresh_token"] != (string?)account["refresh_token"])
            (status, body) = Answer(400, new() { ["error"] = "invalid_grant" });
        else
        {
            var newToken = Guid.NewGuid().ToString("N");
            accessTokens[newToken] = DateTimeOffset.UtcNow.AddHours(4);
            (status, body) = Answer(200, new() { ["access_token"] = newToken, ["token_type"] = "bearer", ["expires_in"] = 14400 });
        }
    }
    context.Response.StatusCode = status;
    context.Response.Close(body, false);
}

static (int, byte[]) Answer(int status, JsonObject body) => (status, Encoding.UTF8.GetBytes(body.ToJsonString()));

static (int, byte[]) Error(int status, string summary) =>
    Answer(status, new() { ["error_summary"] = summary + "/..", ["error"] = new JsonObject { [".tag"] = summary.Split('/')[0] } });
