// Stand-in for the platform's API that the program calls for sign-in and campaign prizes (the real one is not reachable here).
// Not a sign-in service: it derives an open_id or user from whatever non-empty token or code it gets. Run with --urls http://127.0.0.1:8081.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);

static string Id(string seed) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed)))[..16].ToLowerInvariant();
static string Base64Url(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
static IResult Error(int status, string code) => Results.Json(new { error = new { code, message = "stand-in: " + code } }, statusCode: status);
static async Task<JsonNode> Body(HttpRequest r) { try { return JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync()); } catch { return null; } }

// The program sends its methods as "get" and "Post": match any method.
app.Map("/v1/openid/token/verification", (string token) =>
    string.IsNullOrEmpty(token) ? Error(401, "invalid_token") : Results.Json(new { open_id = Id("token:" + token) }));

app.Map("/oauth2/v1/token", async (HttpRequest r) =>
{
    string code = (string)(await Body(r))?["code"];
    if (string.IsNullOrEmpty(code)) return Error(400, "invalid_grant");
    string id = Id("code:" + code);
    string payload = Base64Url(new JsonObject { ["id"] = id, ["nickname"] = "user-" + id[..6] }.ToJsonString());
    return Results.Json(new { id_token = Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + payload + ".stand-in" });
});

app.Map("/v2/campaign/receive", async (HttpRequest r) =>
{
    var body = await Body(r);
    if (string.IsNullOrEmpty((string)body?["campaignCode"]) || string.IsNullOrEmpty((string)body?["receiver"])
        || !r.Headers.Authorization.ToString().StartsWith("Bearer ")) return Error(400, "3700");
    return Results.Json(new { receiveGroupID = Guid.NewGuid().ToString("N") });
});

app.Run();
