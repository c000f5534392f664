/*
 * Adds the user services, Zalo settings, Zalo service and HTTP client factory to dependency
 * injection, for Startup.ConfigureServices.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;

using GALREVAN.Identity.Business;

namespace GALREVAN.Authentication.Zalo
{
  public static class ServiceCollectionExtensions
  {
    public static IServiceCollection RegisterZaloProviderComponents(this IServiceCollection services, IConfiguration configuration)
    {
      services.RegisterUserManagementServices(configuration);

      // A missing section gives a default instance: AppId and SecretKey stay null and the two base
      // URLs keep their defaults.
      var zaloConfiguration = configuration.GetSection("ZaloConfiguration").Get<ZaloConfiguration>() ?? new ZaloConfiguration();
      services.AddSingleton(typeof(ZaloConfiguration), zaloConfiguration);
      services.AddScoped<IZaloService, ZaloService>();
      // Supplies the IHttpClientFactory that ZaloService takes in its constructor.
      services.AddHttpClient();

      return services;
    }
  }
}
