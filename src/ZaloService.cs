/*
 * Calls Zalo's OAuth and Graph endpoints over HTTP, maps a Zalo profile onto a local IdmUser, and
 * turns that user into the login response. Each HTTP method builds a fresh request and sends it
 * with a factory client. It throws CoreExceptionModel with Code.Unauthorized when the status is
 * not a success or the parsed body lacks its key field, so a caller gets back only a usable
 * result. CreateOrUpdateUserLogin needs the profile, and any phone number, gathered first;
 * BuildResponse runs last on the user it returns.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Collections.Generic;
using Newtonsoft.Json;

using GALREVAN.Framework.Constants;
using GALREVAN.Framework.Models;
using GALREVAN.Framework.ApiUtils.Results;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Business.Authentication;

namespace GALREVAN.Authentication.Zalo
{
  public class ZaloService : IZaloService
  {
    private readonly IHttpClientFactory _clientFactory;
    private readonly IUserService _userService;
    private readonly IAuthenticationResponseService _authenticationResponseService;
    private readonly ZaloConfiguration _zaloConfiguration;

    public ZaloService(IHttpClientFactory clientFactory, IUserService userService, IAuthenticationResponseService authenticationResponseService, ZaloConfiguration zaloConfiguration)
    {
      _clientFactory = clientFactory;
      _userService = userService;
      _authenticationResponseService = authenticationResponseService;
      _zaloConfiguration = zaloConfiguration;
    }

    /// <summary>
    /// Posts the code, app id, grant type and PKCE verifier as a form, with the secret in a header;
    /// the base URL comes from configuration, while the app id and secret come from the arguments.
    /// </summary>
    public virtual async Task<ZaloAccessTokenResponseModel> GetAccessToken(string code, string zaloAppId, string zaloSecret, string codeVerifier)
    {
      var request = new HttpRequestMessage(HttpMethod.Post, $"{_zaloConfiguration.OAuthUrl}/v4/access_token");
      request.Headers.Add("secret_key", zaloSecret);
      var parameters = new List<KeyValuePair<string, string>>
      {
        new KeyValuePair<string, string>("code", code),
        new KeyValuePair<string, string>("app_id", zaloAppId),
        new KeyValuePair<string, string>("grant_type", "authorization_code"),
        new KeyValuePair<string, string>("code_verifier", codeVerifier)
      };
      request.Content = new FormUrlEncodedContent(parameters);

      var client = _clientFactory.CreateClient();
      var response = await client.SendAsync(request);

      if (!response.IsSuccessStatusCode)
      {
        throw new CoreExceptionModel("Unauthorized: authority server is unavailable", Code.Unauthorized, null);
      }
      var json = await response.Content.ReadAsStringAsync();
      var accessTokenResponse = JsonConvert.DeserializeObject<ZaloAccessTokenResponseModel>(json);

      // A success status whose JSON has no access_token still throws, with the same message as a
      // failed call.
      if (accessTokenResponse != null && accessTokenResponse.AccessToken != null)
      {
        return accessTokenResponse;
      }

      throw new CoreExceptionModel("Unauthorized: authority server is unavailable", Code.Unauthorized, null);
    }

    /// <summary>
    /// Asks only for id, name and picture of the user that the token belongs to.
    /// </summary>
    public virtual async Task<ZaloUserProfileResponseModel> GetZaloUserInfo(string accessToken)
    {
      var request = new HttpRequestMessage(HttpMethod.Get, $"{_zaloConfiguration.GraphUrl}/v2.0/me?fields=id,name,picture");
      var client = _clientFactory.CreateClient();
      // A null accessToken is hashed as empty text in the proof below rather than failing there;
      // the proof is the lowercase hex HMAC-SHA256 of the token keyed by SecretKey.
      request.Headers.Add("access_token", accessToken);
      // Proves to Zalo that the token was issued to this app: a token of another app is refused.
      request.Headers.Add("appsecret_proof", Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(_zaloConfiguration.SecretKey), Encoding.UTF8.GetBytes(accessToken ?? string.Empty))).ToLowerInvariant());
      var response = await client.SendAsync(request);

      if (!response.IsSuccessStatusCode)
      {
        throw new CoreExceptionModel("Unauthorized: authority server is unavailable", Code.Unauthorized, null);
      }

      var json = await response.Content.ReadAsStringAsync();
      var zaloUserInfo = JsonConvert.DeserializeObject<ZaloUserProfileResponseModel>(json);

      // A reply with no id is refused, so callers can build the username and provider key from Id.
      if (zaloUserInfo != null && zaloUserInfo.Id != null)
      {
        return zaloUserInfo; 
      }

      throw new CoreExceptionModel("Unauthorized: authority server is unavailable", Code.Unauthorized, null);
    }

    /// <summary>
    /// Sends the access token, the code and the secret as headers; success needs only a data
    /// object, so its number can still be null.
    /// </summary>
    public virtual async Task<ZaloPhoneNumberResponseModel> GetZaloPhoneNumber(string accessToken, string code, string zaloSecret)
    {
      var request = new HttpRequestMessage(HttpMethod.Get, $"{_zaloConfiguration.GraphUrl}/v2.0/me/info");
      var client = _clientFactory.CreateClient();
      request.Headers.Add("secret_key", zaloSecret);
      request.Headers.Add("access_token", accessToken);
      request.Headers.Add("code", code);

      var response = await client.SendAsync(request);

      if (!response.IsSuccessStatusCode)
      {
        throw new CoreExceptionModel("Unauthorized: authority server is unavailable", Code.Unauthorized, null);
      }

      var json = await response.Content.ReadAsStringAsync();
      var phoneNumberResponse = JsonConvert.DeserializeObject<ZaloPhoneNumberResponseModel>(json);

      if (phoneNumberResponse != null && phoneNumberResponse.Data != null)
      {
        return phoneNumberResponse; 
      }

      throw new CoreExceptionModel("Unauthorized: authority server is unavailable", Code.Unauthorized, null);
    }

    /// <summary>
    /// Puts the raw Zalo token into the payload under x-zalo only when asked. A null token model
    /// becomes a Forbidden NoRight error; otherwise the model is wrapped as the success body.
    /// </summary>
    public virtual async Task<Response> BuildResponse(IdmUser user, string zaloToken, bool includeZaloClaim)
    {
      var payload = new Dictionary<string, string>();
      if (includeZaloClaim)
      {
        payload.Add("x-zalo", zaloToken);
      }
      var tokenModel = await _authenticationResponseService.BuildTokenModel(user, isPersistSignInLog: true, payload);
      if (tokenModel == null)
      {
        return ResponseUtils.CreateResponseError(Code.Forbidden, "NoRight");
      }
      return new ResponseObject<LoginResponseModel>(tokenModel);
    }

    /// <summary>
    /// Lists spellings of a phone number. For 84912345678 the list is: the input, +84912345678,
    /// 0912345678, 0912.345678, 091.234.5678, 0912 345678 and 091 234 5678. Input without the 84
    /// prefix gives five entries. The normalized number needs at least six characters, because
    /// Insert(7) follows Insert(3).
    /// </summary>
    public virtual List<string> GeneratePhoneVariations(string phoneNumber)
    {
      var phoneNumberFormats = new List<string>
      {
        phoneNumber
      };

      if (phoneNumber.StartsWith("84"))
      {
        phoneNumberFormats.Add("+" + phoneNumber);
        phoneNumberFormats.Add("0" + phoneNumber.Substring(2));
      }

      var vnPhoneNumber = phoneNumber.StartsWith("84") ? "0" + phoneNumber.Substring(2) : phoneNumber;

      phoneNumberFormats.Add(vnPhoneNumber.Insert(4, "."));
      phoneNumberFormats.Add(vnPhoneNumber.Insert(3, ".").Insert(7, "."));
      phoneNumberFormats.Add(vnPhoneNumber.Insert(4, " "));
      phoneNumberFormats.Add(vnPhoneNumber.Insert(3, " ").Insert(7, " "));

      return phoneNumberFormats;
    }

    /// <summary>
    /// Finds the user within applicationId or creates one; a user that is found is returned as it
    /// is.
    /// </summary>
    public virtual async Task<IdmUser> CreateOrUpdateUserLogin(Guid applicationId, ZaloUserProfileResponseModel userInfo, bool useLoginProvider = false)
    {
      // Check user is exist
      var username = "zalo_" + userInfo.Id;
      IdmUser user = null;
      // Without useLoginProvider, a known phone number is the only key used; if that lookup
      // misses, the username is not tried and a new account follows.
      if (!useLoginProvider)
      {
        if (userInfo.PhoneNumber != null)
        {
          user = await _userService.FindUserByPhoneNumberAsync(applicationId, userInfo.PhoneNumber);
        }
        else
        {
          user = await _userService.FindByUsernameAsync(applicationId, username);
        }
      }
      else
      {
        // Matches the external login that account creation below writes, with provider Zalo and
        // key Id.
        user = await _userService.FindUserByLoginProviderAndKeyAsync(applicationId, "Zalo", userInfo.Id);
      }

      if (user != null)
      {
        return user;
      }

      // A new account gets an email built from the username, a name that falls back to the
      // username, a random GUID password, active status and a Zalo login keyed by Id.
      var info = new UserCreateModel()
      {
        ApplicationId = applicationId,
        Email = username + "@example.com",
        Name = userInfo.Name ?? username,
        UserName = username,
        Password = Guid.NewGuid().ToString(),
        AvatarUrl = null,
        UserDetail = null,
        PhoneNumber = null,
        UserProfile = null,
        UserProfile2 = null,
        TypeObj = default(UserTypeEnum),
        GroupId = null,
        GroupName = null,
        GroupType = null,
        IsActive = true,
        UserExternalLogin = new AspNetUserLoginRequestModel
        {
          LoginProvider = "Zalo",
          ProviderDisplayName = "Zalo",
          ProviderKey = userInfo.Id
        }
      };
      if (userInfo.PhoneNumber != null)
      {
        info.PhoneNumber = userInfo.PhoneNumber;
      }
      // Creation runs under a request context of the administrator id for this application.
      var context = RequestUserUtils.CreateRequestUser(applicationId, Constants.UserConstants.AdministratorId);
      user = await _userService.CreateAsync(applicationId, info, context);
      return user;
    }
  }
}
