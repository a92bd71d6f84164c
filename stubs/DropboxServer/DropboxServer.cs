// Stand-in for Dropbox on this machine: the sign-in page, the token swap and the two API calls that the
// action makes. Its sign-in page is a sign-in stand-in that approves at once.
// Start: dotnet run stubs/DropboxServer/DropboxServer.cs -- URL ACCOUNT_NAME APP_FOLDER
#:sdk Microsoft.NET.Sdk.Web
#:property PublishAot=false
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var codes = new ConcurrentDictionary<string, string>();
var tokens = new ConcurrentDictionary<string, bool>();
string Fresh() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
bool Issued(HttpRequest request) => tokens.ContainsKey(request.Headers.Authorization.ToString().Replace("Bearer ", ""));

var app = WebApplication.Create();
app.MapGet("/oauth2/authorize", (string redirect_uri, string code_challenge) =>
{
    var code = Fresh();
    codes[code] = code_challenge;
    return Results.Redirect(redirect_uri + "?code=" + code);
});
app.MapPost("/oauth2/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var verifier = Encoding.ASCII.GetBytes(form["code_verifier"].ToString());
    // The client_id and redirect_uri sent with the code are never checked here, whereas Dropbox
    // rejects a swap whose redirect_uri differs from the one given to the authorize page.
    if (!codes.TryRemove(form["code"].ToString(), out var challenge) ||
        Base64Url.EncodeToString(SHA256.HashData(verifier)) != challenge)
    {
        return Results.BadRequest();
    }
    var token = Fresh();
    tokens[token] = true;
    return Results.Json(new { access_token = token, token_type = "bearer" });
});
app.MapPost("/2/users/get_current_account", (HttpRequest request) =>
    Issued(request) ? Results.Json(new { name = new { display_name = args[1] } }) : Results.Unauthorized());
app.MapPost("/2/files/list_folder", async (HttpRequest request) =>
{
    if (!Issued(request))
    {
        return Results.Unauthorized();
    }
    var path = (await request.ReadFromJsonAsync<JsonElement>()).GetProperty("path").GetString()!;
    var entries = Directory.EnumerateFileSystemEntries(Path.Combine(args[2], path.TrimStart('/'))).Select(entry =>
        new Dictionary<string, string>
        {
            [".tag"] = Directory.Exists(entry) ? "folder" : "file",
            ["path_display"] = path + "/" + Path.GetFileName(entry),
        });
    return Results.Json(new { entries });
});
app.Run(args[0]);
