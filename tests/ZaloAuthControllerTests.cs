using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALREVAN.Authentication.Zalo.Tests
{
  public class ZaloAuthControllerTests : IClassFixture<WebApplicationFactory<Program>>
  {
    private readonly WebApplicationFactory<Program> _factory;
    private readonly HttpClient _client;

    public ZaloAuthControllerTests(WebApplicationFactory<Program> factory)
    {
      _factory = factory;
      _client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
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
      var expected = $"https://oauth.zaloapp.com/v4/permission?app_id={configuration.AppId}&redirect_uri=http://127.0.0.1/cb&code_challenge={ZaloHelper.GenerateCodeChallenge("CALRANO")}&state=CALRANO";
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
      var response = await _client.PostAsJsonAsync("/v1/authentication/zalo/code", new { code = "x", applicationCode = "nope" });
      Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
      Assert.Contains("IncorrectPassword", await response.Content.ReadAsStringAsync());
    }
  }
}
