// Stand-in for the Jalvolor tunnel server (not available here): on 127.0.0.1 at the port given first,
// it answers GET /session for the Bearer token from the accounts file given second, re-read at each
// request so that edits show at once, and refuses an unknown token with 401.
using System.Text.Json;

var port = int.Parse(args[0]);
var accountsFile = Path.GetFullPath(args[1]);
var app = WebApplication.Create();
app.MapGet("/session", (HttpRequest request) =>
{
    var header = request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : "";
    var accounts = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(accountsFile))!;
    return accounts.TryGetValue(token, out var account) ? Results.Json(account) : Results.Unauthorized();
});
app.Run($"http://127.0.0.1:{port}");
