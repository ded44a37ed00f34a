// Stand-in for the shop platform's order API and the company's authorization server, on this
// machine: serves both from data.json, loaded at start. Run with --urls http://127.0.0.1:PORT.
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
var appid = (string)data["shop"]["appid"];
var accessToken = (string)data["shop"]["access_token"];
var refreshToken = (string)data["shop"]["refresh_token"];
var orders = data["orders"].AsArray();
var componentTokens = new HashSet<string>();
object Error(int errcode, string errmsg) => new { errcode, errmsg };

app.MapPost("/auth/ComponentAccessToken", () =>
{
    var token = Guid.NewGuid().ToString("N");
    componentTokens.Add(token);
    return token;
});

app.MapPost("/cgi-bin/component/api_authorizer_token", (string component_access_token, JsonObject body) =>
{
    if (!componentTokens.Contains(component_access_token) || (string)body["authorizer_appid"] != appid || (string)body["authorizer_refresh_token"] != refreshToken)
    {
        return Error(61023, "invalid component token, appid or refresh token");
    }
    accessToken = Guid.NewGuid().ToString("N");
    refreshToken = Guid.NewGuid().ToString("N");
    // expires_in is only reported here, and this access token never expires. The platform rejects
    // a token once that many seconds have passed.
    return new { authorizer_access_token = accessToken, expires_in = 7200, authorizer_refresh_token = refreshToken };
});

app.MapPost("/channels/ec/order/search", (string access_token, JsonObject body) =>
{
    if (access_token != accessToken)
    {
        return Error(40001, "invalid access_token");
    }
    var receiver = body["receiver_info"];
    var ids = orders.Where(o => (string)o["user_name"] == (string)receiver["receiver_name"] && (string)o["tel_number"] == (string)receiver["receiver_mobilePhone"])
        .Select(o => (string)o["order_id"]).ToList();
    int.TryParse((string)body["next_key"], out var start);
    var end = start + (int)body["page_size"];
    return new { errcode = 0, errmsg = "ok", order_id_list = ids.Skip(start).Take(end - start), next_key = end.ToString(), has_more = end < ids.Count };
});

app.MapPost("/channels/ec/order/sensitiveinfo/decode", (string access_token, JsonObject body) =>
{
    if (access_token != accessToken)
    {
        return Error(40001, "invalid access_token");
    }
    var order = orders.FirstOrDefault(o => (string)o["order_id"] == (string)body["order_id"]);
    return order == null ? Error(100001, "unknown order") : new { errcode = 0, errmsg = "ok", address_info = order };
});

app.Run();
