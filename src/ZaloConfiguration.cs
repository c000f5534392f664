/*
 * Binds the ZaloConfiguration section: app credentials with no default, and Zalo base URLs with
 * defaults.
 */
namespace GALREVAN.Authentication.Zalo
{
  public class ZaloConfiguration
  {
    public string SecretKey { get; set; }
    public string AppId { get; set; }
    public string OAuthUrl { get; set; } = "https://oauth.zaloapp.com";
    public string GraphUrl { get; set; } = "https://graph.zalo.me";
  }
}
