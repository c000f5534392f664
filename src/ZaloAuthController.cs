/*
 * Exposes the endpoints of a Zalo sign-in. GET login makes a random state and PKCE verifier,
 * stores both in a cookie and redirects the browser to Zalo's permission page. POST code later
 * checks the posted state against that cookie and trades the code and stored verifier for an
 * access token. POST access_token instead takes a token the client already holds. Both POST paths
 * resolve the application, load the Zalo profile, find or create the local user through
 * IZaloService and return the response built for that user.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;

using GALREVAN.Framework.Constants;
using GALREVAN.Framework.Models;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Identity.Models;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.ApplicationMng.Business.Models;

namespace GALREVAN.Authentication.Zalo
{
  [ApiVersion("1.0")]
  [ApiController]
  [Route("v{api-version:apiVersion}/authentication/zalo")]
  [Route("api/v{api-version:apiVersion}/authentication/zalo")]
  public class ZaloAuthController : ApiControllerBase
  {
    private readonly IApplicationService _applicationService;
    private readonly IZaloService _zaloService;
    private readonly ZaloConfiguration _zaloConfiguration;
    // Holds "state.verifier" of the browser's login, from the redirect to Zalo until its code is posted.
    private const string LoginCookie = "zalo_login";

    public ZaloAuthController(IApplicationService applicationService, IZaloService zaloService, IHttpRequestHelper httpRequestHelper, ILogger<ZaloAuthController> logger, ZaloConfiguration zaloConfiguration)
      : base(httpRequestHelper, logger)
    {
      _applicationService = applicationService;
      _zaloService = zaloService;
      _zaloConfiguration = zaloConfiguration;
    }

    [HttpGet("login")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(ResponseObject<LoginResponseModel>), 200)]
    public virtual async Task<IActionResult> RedirectLogin([FromQuery]string callbackUrl, [FromQuery] string scope)
    {
      // The state comes from the same 43-character alphanumeric generator as the verifier, so
      // neither holds a '.', and the cookie splits into exactly two parts.
      var state = ZaloHelper.GenerateCodeVerifier();
      var codeVerifier = ZaloHelper.GenerateCodeVerifier();
      // Only the challenge goes to Zalo; the verifier waits in the cookie until SubmitCode sends
      // it with the code exchange.
      var codeChallenge = ZaloHelper.GenerateCodeChallenge(codeVerifier);
      // HttpOnly keeps page scripts from reading the value; it is written onto this response, so
      // it reaches the browser along with the redirect.
      Response.Cookies.Append(LoginCookie, state + "." + codeVerifier, new CookieOptions { HttpOnly = true });
      return await ExecuteFunction(async appId =>
      { 
        // The state sent here is the value SubmitCode later compares with the first part of the
        // cookie.
        return await Task.FromResult(Redirect($"{_zaloConfiguration.OAuthUrl}/v4/permission?app_id={_zaloConfiguration.AppId}&redirect_uri={callbackUrl}&code_challenge={codeChallenge}&state={state}"));
      });
    }

    [HttpPost("access_token")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(ResponseObject<LoginResponseModel>), 200)]
    public virtual async Task<IActionResult> SubmitToken([FromBody]ZaloLoginRequestModel model, [FromQuery] bool useLoginProvider = false, [FromQuery] bool includeProviderClaim = false)
    {
      return await ExecuteFunction<Response>(async (Guid? appId) =>
      {
        // The appId passed into the lambda is the default application, or Guid.Empty when it is
        // null.
        var applicationId = appId ?? Guid.Empty;
        // A non-blank ApplicationCode replaces that id; an unknown code ends the request with a
        // Forbidden error before Zalo is called.
        if (!string.IsNullOrWhiteSpace(model.ApplicationCode))
        {
          var application = await _applicationService.FindByCodeAsync(model.ApplicationCode);
          if (application == null)
          {
            return ResponseUtils.CreateResponseError(Code.Forbidden, "IncorrectPassword");
          }

          applicationId = application.Id;
        }
        // Get the user's Zalo profile
        var userInfo = await _zaloService.GetZaloUserInfo(model.AccessToken);
        // Without a posted Code, PhoneNumber stays null, so CreateOrUpdateUserLogin falls back to
        // the username or provider key.
        if (userInfo != null && !string.IsNullOrEmpty(model.Code))
        {
          var phoneNumberResponse = await _zaloService.GetZaloPhoneNumber(model.AccessToken, model.Code, _zaloConfiguration.SecretKey);
          userInfo.PhoneNumber = phoneNumberResponse.Data.PhoneNumber;
        }

        var user = await _zaloService.CreateOrUpdateUserLogin(applicationId, userInfo, useLoginProvider);
        // Create the response token
        return await _zaloService.BuildResponse(user, model.AccessToken, includeProviderClaim);
      });
    }

    [HttpPost("code")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(ResponseObject<LoginResponseModel>), 200)]
    public virtual async Task<IActionResult> SubmitCode([FromBody]ZaloLoginRequestModel model, [FromQuery] bool useLoginProvider = false, [FromQuery] bool includeProviderClaim = false)
    {
      return await ExecuteFunction<Response>(async (Guid? appId) =>
      {
        var applicationId = appId ?? Guid.Empty;
        if (!string.IsNullOrWhiteSpace(model.ApplicationCode))
        {
          var application = await _applicationService.FindByCodeAsync(model.ApplicationCode);
          if (application == null)
          {
            return ResponseUtils.CreateResponseError(Code.Forbidden, "IncorrectPassword");
          }

          applicationId = application.Id;
        }

        // A missing cookie gives null. A value not in two parts, or whose first part differs from
        // the posted State, is refused as InvalidState before any call to Zalo.
        var login = Request.Cookies[LoginCookie]?.Split('.');
        if (login == null || login.Length != 2 || login[0] != model.State)
        {
          return ResponseUtils.CreateResponseError(Code.Unauthorized, "InvalidState");
        }

        // login[1] is the verifier whose challenge went out in the redirect; the exchange sends it
        // so Zalo can match the two.
        var accessTokenResponse = await _zaloService.GetAccessToken(model.Code, _zaloConfiguration.AppId, _zaloConfiguration.SecretKey, login[1]);
        // No phone lookup happens on this path, so the user is matched by username or provider
        // key.
        var userInfo = await _zaloService.GetZaloUserInfo(accessTokenResponse.AccessToken);
        var user = await _zaloService.CreateOrUpdateUserLogin(applicationId, userInfo, useLoginProvider);
        // Create the response token
        return await _zaloService.BuildResponse(user, accessTokenResponse.AccessToken, includeProviderClaim);
      });
    }
  }

  /// <summary>
  /// Request body for both POST endpoints: Code and State for the code flow, AccessToken plus an
  /// optional Code for the token flow.
  /// </summary>
  public class ZaloLoginRequestModel
  {
    public string Code { get; set; }
    public string State { get; set; }
    public string AccessToken { get; set; }
    public string ReturnUrl { get; set; }
    public string ApplicationCode { get; set; }
  }
}
