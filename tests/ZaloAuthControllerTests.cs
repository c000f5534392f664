using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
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
    public WebApplicationFactory<global::Program> Zalo { get; } = new WebApplicationFactory<global::Program>();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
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
      _client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    private async Task<LoginResponseModel> SignIn(string path, object body)
    {
      var response = await _client.PostAsJsonAsync(Path + path, body);
      Assert.Equal(HttpStatusCode.OK, response.StatusCode);
      return (await response.Content.ReadFromJsonAsync<ResponseObject<LoginResponseModel>>()).Data;
    }

    private async Task<string> ZaloAccessToken(string code)
    {
      var configuration = _factory.Services.GetRequiredService<ZaloConfiguration>();
      using var scope = _factory.Services.CreateScope();
      var token = await scope.ServiceProvider.GetRequiredService<IZaloService>().GetAccessToken(code, configuration.AppId, configuration.SecretKey);
      return token.AccessToken;
    }

    [Fact]
    public async Task Root_AnswersHelloWorld()
    {
      Assert.Equal("Hello World!", await _client.GetStringAsync("/"));
    }

    [Fact]
    public async Task Login_RedirectsToZaloPermissionPageWithChallenge()
    {
      var configuration = _factory.Services.GetRequiredService<ZaloConfiguration>();
      var expected = $"{configuration.OAuthUrl}/v4/permission?app_id={configuration.AppId}&redirect_uri=http://127.0.0.1/cb&code_challenge={ZaloHelper.GenerateCodeChallenge("CALRANO")}&state=CALRANO";
      foreach (var prefix in new[] { "/v1", "/api/v1" })
      {
        var response = await _client.GetAsync(prefix + "/authentication/zalo/login?callbackUrl=http://127.0.0.1/cb");
        Assert.Equal(HttpStatusCode.Found, response.StatusCode);
        Assert.Equal(expected, response.Headers.Location.ToString());
      }
    }

    [Fact]
    public async Task SignIn_WithUnknownApplicationCode_IsForbidden()
    {
      var response = await _client.PostAsJsonAsync(Path + "code", new { code = "code-an", applicationCode = "nope" });
      Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
      Assert.Contains("IncorrectPassword", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Code_CreatesUserOnceAndRefusesUnknownCode()
    {
      var first = await SignIn("code", new { code = "code-an", applicationCode = "security" });
      Assert.Equal("zalo_3368637342326461234", first.UserName);
      Assert.NotEmpty(first.Token);
      Assert.Equal(first.UserId, (await SignIn("code", new { code = "code-an", applicationCode = "security" })).UserId);

      var response = await _client.PostAsJsonAsync(Path + "code", new { code = "wrong", applicationCode = "security" });
      Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task AccessToken_WithPhoneCode_StoresPhoneNumberAndFindsUserByIt()
    {
      var accessToken = await ZaloAccessToken("code-binh");
      var first = await SignIn("access_token", new { accessToken, code = "code-binh" });
      var stored = await _factory.Services.GetRequiredService<IUserService>().FindUserByPhoneNumberAsync(Guid.Empty, "84987654321");
      Assert.Equal(first.UserId, stored.Id);
      Assert.Equal(first.UserId, (await SignIn("access_token", new { accessToken, code = "code-binh" })).UserId);
    }

    [Fact]
    public async Task AccessToken_FindsUserByProviderKeyAndCarriesZaloClaim()
    {
      var created = await SignIn("code", new { code = "code-an" });
      var accessToken = await ZaloAccessToken("code-an");
      // The user made by /code has no phone number: without useLoginProvider the phone lookup would create a new user.
      var found = await SignIn("access_token?useLoginProvider=true&includeProviderClaim=true", new { accessToken, code = "code-an" });
      Assert.Equal(created.UserId, found.UserId);
      var claims = JsonSerializer.Deserialize<Dictionary<string, string>>(Convert.FromBase64String(found.Token));
      Assert.Equal(accessToken, claims["x-zalo"]);
    }
  }
}
