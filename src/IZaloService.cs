/*
 * Declares the Zalo login steps the controller calls in order: get an access token, load the
 * profile and maybe the phone number, find or create the local user, then build the login
 * response.
 */
using System;
using System.Threading.Tasks;

using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Identity.DB.Entities;

namespace GALREVAN.Authentication.Zalo
{
  public interface IZaloService
  {
    Task<ZaloAccessTokenResponseModel> GetAccessToken(string code, string zaloAppId, string zaloSecret, string codeVerifier);
    Task<ZaloPhoneNumberResponseModel> GetZaloPhoneNumber(string accessToken, string code, string zaloSecret);
    Task<ZaloUserProfileResponseModel> GetZaloUserInfo(string accessToken);
    Task<Response> BuildResponse(IdmUser user, string zaloToken, bool includeZaloClaim);
    Task<IdmUser> CreateOrUpdateUserLogin(Guid applicationId, ZaloUserProfileResponseModel userInfo, bool useLoginProvider = false);
  }
}
