/*
 * Newtonsoft.Json shapes for Zalo replies: the token exchange, the profile with its nested
 * picture, and the phone lookup. JsonProperty maps their snake_case fields. PhoneNumber on the
 * profile is set by SubmitToken from the separate phone call.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace GALREVAN.Authentication.Zalo
{
  public class ZaloAccessTokenResponseModel
  {
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }
    [JsonProperty("refresh_token")]
    public string RefreshToken { get; set; }
    /// <summary>
    /// Held as text; Newtonsoft turns a JSON number in this field into its string form.
    /// </summary>
    [JsonProperty("expires_in")]
    public string ExpiresIn { get; set; }
  }
  public class ZaloUserProfileResponseModel
  {
    /// <summary>
    /// Error and Message are 0 and null when absent; the service never reads them and judges
    /// success by Id or Data instead.
    /// </summary>
    [JsonProperty("error")]
    public int Error { get; set; }
    [JsonProperty("message")]
    public string Message { get; set; }
    [JsonProperty("id")]
    public string Id { get; set; }
    [JsonProperty("name")]
    public string Name { get; set; }
    [JsonProperty("picture")]
    public ZaloUserProfilePicture Picture { get; set; }
    /// <summary>
    /// NotMapped is an Entity Framework schema attribute and does not change how this property is
    /// read from JSON.
    /// </summary>
    [NotMapped]
    public string PhoneNumber { get; set; } = null;
  }

  public class ZaloPhoneNumberResponseModel
  {
    [JsonProperty("error")]
    public int Error { get; set; }
    [JsonProperty("message")]
    public string Message { get; set; }
    [JsonProperty("data")]
    public ZaloUserPhoneNumber Data { get; set; }
  }

  public class ZaloUserPhoneNumber
  {
    [JsonProperty("number")]
    public string PhoneNumber { get; set; }
  }

  public class ZaloUserProfilePicture
  {
    [JsonProperty("data")]
    public ZaloUserProfilePictureData Data { get; set; }
  }

  public class ZaloUserProfilePictureData
  {
    [JsonProperty("url")]
    public string Url { get; set; }
  }
}
