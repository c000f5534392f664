/*
 * Integration tests that run the service in process, send its Zalo HTTP calls to the Zalo stub
 * server (also in process), and drive login, code and access-token sign-in through the public
 * routes. ServiceFactory is a class fixture, so all tests here share one host and one set of
 * stored users. xUnit builds a new test class, and so a new client, for each test. A POST to code
 * passes the state check only after Login has set the zalo_login cookie on that same client.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using Xunit;

using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Models;

namespace GALREVAN.Authentication.Zalo.Tests
{
  // The service as Program and Startup build it, with its HTTP calls to Zalo served in process by stubs/ZaloServer.
  public class ServiceFactory : WebApplicationFactory<Program>
  {
    /// <summary>
    /// global::Program is the top-level program of stubs/ZaloServer, while the unqualified Program
    /// is the service's. This stub host starts on the first read of its Server.
    /// </summary>
    public WebApplicationFactory<global::Program> Zalo { get; } = new WebApplicationFactory<global::Program>();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
      // Only HttpClients made under the default name get this handler. It hands each request to
      // the stub's TestServer in memory whatever host the URL names, so calls meant for either
      // Zalo host reach the stub by path.
      builder.ConfigureServices(services => services.Configure<HttpClientFactoryOptions>(Options.DefaultName, options => options.HttpMessageHandlerBuilderActions.Add(handler => handler.PrimaryHandler = Zalo.Server.CreateHandler())));
    }
  }

  public class ZaloAuthControllerTests : IClassFixture<ServiceFactory>
  {
    private const string Path = "/v1/authentication/zalo/";
    private readonly ServiceFactory _factory;
    private readonly HttpClient _client;

    public ZaloAuthControllerTests(ServiceFactory factory)
    {
      _factory = factory;
      // With no auto-redirect, Login can read the 302 and its Location rather than follow it to
      // Zalo. The client keeps cookies, so the zalo_login cookie goes with later requests.
      _client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    private async Task<LoginResponseModel> SignIn(string path, object body)
    {
      var response = await _client.PostAsJsonAsync(Path + path, body);
      Assert.Equal(HttpStatusCode.OK, response.StatusCode);
      return (await response.Content.ReadFromJsonAsync<ResponseObject<LoginResponseModel>>()).Data;
    }

    // A Zalo access token of the user's code, issued to the service's app unless another app is given.
    private async Task<string> ZaloAccessToken(string code, string appId = null, string secretKey = null)
    {
      var configuration = _factory.Services.GetRequiredService<ZaloConfiguration>();
      using var scope = _factory.Services.CreateScope();
      // The token comes straight from IZaloService, not through a sign-in route. A fresh verifier
      // is enough because the stub only requires that one is present.
      var token = await scope.ServiceProvider.GetRequiredService<IZaloService>().GetAccessToken(code, appId ?? configuration.AppId, secretKey ?? configuration.SecretKey, ZaloHelper.GenerateCodeVerifier());
      return token.AccessToken;
    }

    // Starts a login as a browser does, which keeps its cookie; gives the redirect's query and the cookie.
    private async Task<NameValueCollection> Login(string prefix = "/v1")
    {
      var response = await _client.GetAsync(prefix + "/authentication/zalo/login?callbackUrl=http://127.0.0.1/cb");
      Assert.Equal(HttpStatusCode.Found, response.StatusCode);
      var query = HttpUtility.ParseQueryString(response.Headers.Location.Query);
      // Set-Cookie values are joined under an added key for tests to inspect. The client already
      // stores the cookie on its own.
      query["cookie"] = string.Join(";", response.Headers.GetValues("Set-Cookie"));
      return query;
    }

    [Fact]
    public async Task Root_AnswersHelloWorld()
    {
      Assert.Equal("Hello World!", await _client.GetStringAsync("/"));
    }

    [Fact]
    public async Task Login_RedirectsToZaloPermissionPageWithChallengeAndStateOfEachLogin()
    {
      var configuration = _factory.Services.GetRequiredService<ZaloConfiguration>();
      var first = await Login();
      var second = await Login("/api/v1");
      Assert.Equal(configuration.AppId, second["app_id"]);
      Assert.Equal("http://127.0.0.1/cb", second["redirect_uri"]);
      Assert.NotEqual(first["code_challenge"], second["code_challenge"]);
      Assert.NotEqual(first["state"], second["state"]);
      // The browser's cookie keeps the state and the verifier whose challenge went to Zalo.
      var login = first["cookie"].Split('=', ';', '.');
      // Splitting zalo_login=s.v; path=/ on '=', ';' and '.' gives zalo_login, s, v first. This
      // works only while state and verifier hold none of those characters.
      Assert.Equal("zalo_login", login[0]);
      Assert.Equal(first["state"], login[1]);
      Assert.Equal(first["code_challenge"], ZaloHelper.GenerateCodeChallenge(login[2]));
    }

    [Fact]
    public async Task SignIn_WithUnknownApplicationCode_IsForbidden()
    {
      var response = await _client.PostAsJsonAsync(Path + "code", new { code = "code-an", applicationCode = "nope" });
      Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
      Assert.Contains("IncorrectPassword", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Code_CreatesUserOnceAndRefusesUnknownCodeOrOtherState()
    {
      var first = await SignIn("code", new { code = "code-an", state = (await Login())["state"], applicationCode = "security" });
      // Because tests share users, only ids within this test are compared. The second sign-in must
      // return the same UserId, so the user is found, not made again.
      Assert.Equal("zalo_3368637342326461234", first.UserName);
      Assert.NotEmpty(first.Token);
      Assert.Equal(first.UserId, (await SignIn("code", new { code = "code-an", state = (await Login())["state"], applicationCode = "security" })).UserId);

      // The state here matches a fresh login, so the 401 comes from the unknown code.
      var response = await _client.PostAsJsonAsync(Path + "code", new { code = "wrong", state = (await Login())["state"], applicationCode = "security" });
      Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
      // A code and state that were not given to this browser's login, as a forged callback carries.
      await Login();
      response = await _client.PostAsJsonAsync(Path + "code", new { code = "code-an", state = "forged", applicationCode = "security" });
      Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
      Assert.Contains("InvalidState", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AccessToken_WithPhoneCode_StoresPhoneNumberAndFindsUserByIt()
    {
      var accessToken = await ZaloAccessToken("code-binh");
      var first = await SignIn("access_token", new { accessToken, code = "code-binh" });
      // The empty application id matches a sign-in sent without applicationCode. The number is
      // looked up in the 84 form it was stored in.
      var stored = await _factory.Services.GetRequiredService<IUserService>().FindUserByPhoneNumberAsync(Guid.Empty, "84987654321");
      Assert.Equal(first.UserId, stored.Id);
      Assert.Equal(first.UserId, (await SignIn("access_token", new { accessToken, code = "code-binh" })).UserId);
    }

    [Fact]
    public async Task AccessToken_OfAnotherZaloApp_IsUnauthorized()
    {
      // The stub ties this token to a second app and its secret, not to the service's configured
      // app.
      var accessToken = await ZaloAccessToken("code-an", "2345678901", "other-app-secret");
      var response = await _client.PostAsJsonAsync(Path + "access_token", new { accessToken });
      Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task AccessToken_FindsUserByProviderKeyAndCarriesZaloClaim()
    {
      var created = await SignIn("code", new { code = "code-an", state = (await Login())["state"] });
      var accessToken = await ZaloAccessToken("code-an");
      // The user made by /code has no phone number: without useLoginProvider the phone lookup would create a new user.
      var found = await SignIn("access_token?useLoginProvider=true&includeProviderClaim=true", new { accessToken, code = "code-an" });
      Assert.Equal(created.UserId, found.UserId);
      // The token is read as base64 of a JSON string map, the form the registered
      // AuthenticationResponseService builds. includeProviderClaim puts the access token under
      // x-zalo.
      var claims = JsonSerializer.Deserialize<Dictionary<string, string>>(Convert.FromBase64String(found.Token));
      Assert.Equal(accessToken, claims["x-zalo"]);
    }
  }
}
