// Stand-in for Zalo's OAuth (oauth.zaloapp.com) and Graph (graph.zalo.me) servers, which can't be reached here.
// It serves the three calls that ZaloService makes, for the app, secret and users in its appsettings.json.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

var app = WebApplication.Create(args);
var appId = app.Configuration["AppId"];
var secretKey = app.Configuration["SecretKey"];
var users = app.Configuration.GetSection("Users").Get<ZaloUser[]>() ?? Array.Empty<ZaloUser>();
var tokens = new ConcurrentDictionary<string, ZaloUser>();

IResult Error(int error, string message) => Results.Json(new { error, message });
ZaloUser UserOf(HttpRequest request) => tokens.GetValueOrDefault(request.Headers["access_token"].ToString());

app.MapPost("/v4/access_token", async (HttpRequest request) =>
{
  var form = await request.ReadFormAsync();
  var user = users.FirstOrDefault(candidate => candidate.Code == form["code"]);
  if (form["app_id"] != appId || request.Headers["secret_key"] != secretKey || form["grant_type"] != "authorization_code")
  {
    return Error(-14002, "Invalid app id or secret key");
  }
  if (user == null || string.IsNullOrEmpty(form["code_verifier"]))
  {
    return Error(-14019, "Invalid authorization code");
  }
  var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
  tokens[accessToken] = user;
  return Results.Json(new { access_token = accessToken, refresh_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), expires_in = "3600" });
});

app.MapGet("/v2.0/me", (HttpRequest request) =>
{
  var user = UserOf(request);
  return user == null ? Error(-124, "Access token is invalid") : Results.Json(new { id = user.Id, name = user.Name, picture = new { data = new { url = user.Picture } } });
});

app.MapGet("/v2.0/me/info", (HttpRequest request) =>
{
  var user = UserOf(request);
  if (user == null || request.Headers["code"] != user.Code || request.Headers["secret_key"] != secretKey)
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
