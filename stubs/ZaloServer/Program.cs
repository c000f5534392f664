// Stand-in for Zalo's OAuth (oauth.zaloapp.com) and Graph (graph.zalo.me) servers, which can't be reached here.
// It serves the three calls that ZaloService makes, for the apps (id and secret) and users in its appsettings.json.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

var app = WebApplication.Create(args);
var apps = app.Configuration.GetSection("Apps").Get<Dictionary<string, string>>() ?? new Dictionary<string, string>();
var users = app.Configuration.GetSection("Users").Get<ZaloUser[]>() ?? Array.Empty<ZaloUser>();
// Each access token is issued to one user of one app: the token's secret is that app's.
var tokens = new ConcurrentDictionary<string, (ZaloUser User, string Secret)>();

IResult Error(int error, string message) => Results.Json(new { error, message });
(ZaloUser User, string Secret) TokenOf(HttpRequest request) => tokens.GetValueOrDefault(request.Headers["access_token"].ToString());

app.MapPost("/v4/access_token", async (HttpRequest request) =>
{
  var form = await request.ReadFormAsync();
  var user = users.FirstOrDefault(candidate => candidate.Code == form["code"]);
  var secretKey = apps.GetValueOrDefault(form["app_id"].ToString());
  if (secretKey == null || request.Headers["secret_key"] != secretKey || form["grant_type"] != "authorization_code")
  {
    return Error(-14002, "Invalid app id or secret key");
  }
  if (user == null || string.IsNullOrEmpty(form["code_verifier"]))
  {
    return Error(-14019, "Invalid authorization code");
  }
  var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
  tokens[accessToken] = (user, secretKey);
  return Results.Json(new { access_token = accessToken, refresh_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), expires_in = "3600" });
});

app.MapGet("/v2.0/me", (HttpRequest request) =>
{
  var (user, secret) = TokenOf(request);
  // appsecret_proof, the HMAC-SHA256 of the token keyed with the app's secret, is checked when it is sent.
  var proof = request.Headers["appsecret_proof"].ToString();
  if (user == null || proof != "" && proof != Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(request.Headers["access_token"].ToString()))).ToLowerInvariant())
  {
    return Error(-124, "Access token is invalid");
  }
  return Results.Json(new { id = user.Id, name = user.Name, picture = new { data = new { url = user.Picture } } });
});

app.MapGet("/v2.0/me/info", (HttpRequest request) =>
{
  var (user, secret) = TokenOf(request);
  if (user == null || request.Headers["code"] != user.Code || request.Headers["secret_key"] != secret)
  {
    return Error(-501, "Invalid access token, code or secret key");
  }
  return Results.Json(new { data = new { number = user.PhoneNumber } });
});

app.Run();

public class ZaloUser
{
  public string Id { get; set; }
  public string Name { get; set; }
  public string Picture { get; set; }
  public string PhoneNumber { get; set; }
  public string Code { get; set; }
}
