// Stand-in for the maker's GALREVAN.Identity and GALREVAN.ApplicationMng packages, which no registry serves:
// users live in memory for the life of the process, applications come from the Applications section of the
// configuration, and the login token is plain base64 of JSON, not a signed token.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using GALREVAN.ApplicationMng.Business.Models;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Models;
using GALREVAN.Identity.Business.Authentication;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.Identity.Models;
using GALREVAN.Identity.Models.UserModels;

namespace GALREVAN.Identity.DB.Entities
{
  public class IdmUser
  {
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public string UserName { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
    public string PhoneNumber { get; set; }
    public AspNetUserLoginRequestModel ExternalLogin { get; set; }
  }
}

namespace GALREVAN.Identity.Entities.Enums
{
  public enum UserTypeEnum
  {
    User
  }
}

namespace GALREVAN.Identity.Common
{
  public static class Constants
  {
    public static class UserConstants
    {
      public static readonly Guid AdministratorId = new Guid("00000000-0000-0000-0000-000000000001");
    }
  }
}

namespace GALREVAN.Identity.Models
{
  public class LoginResponseModel
  {
    public Guid UserId { get; set; }
    public string UserName { get; set; }
    public string Token { get; set; }
  }

  public class AspNetUserLoginRequestModel
  {
    public string LoginProvider { get; set; }
    public string ProviderDisplayName { get; set; }
    public string ProviderKey { get; set; }
  }
}

namespace GALREVAN.Identity.Models.UserModels
{
  public class UserCreateModel
  {
    public Guid ApplicationId { get; set; }
    public string Email { get; set; }
    public string Name { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string AvatarUrl { get; set; }
    public object UserDetail { get; set; }
    public string PhoneNumber { get; set; }
    public object UserProfile { get; set; }
    public object UserProfile2 { get; set; }
    public UserTypeEnum TypeObj { get; set; }
    public Guid? GroupId { get; set; }
    public string GroupName { get; set; }
    public string GroupType { get; set; }
    public bool IsActive { get; set; }
    public AspNetUserLoginRequestModel UserExternalLogin { get; set; }
  }
}

namespace GALREVAN.ApplicationMng.Business.Models
{
  public class ApplicationModel
  {
    public Guid Id { get; set; }
    public string Code { get; set; }
  }
}

namespace GALREVAN.Identity.Business
{
  public interface IUserService
  {
    Task<IdmUser> FindUserByPhoneNumberAsync(Guid applicationId, string phoneNumber);
    Task<IdmUser> FindByUsernameAsync(Guid applicationId, string userName);
    Task<IdmUser> FindUserByLoginProviderAndKeyAsync(Guid applicationId, string loginProvider, string providerKey);
    Task<IdmUser> CreateAsync(Guid applicationId, UserCreateModel model, RequestUser context);
  }

  public class UserService : IUserService
  {
    private readonly List<IdmUser> _users = new List<IdmUser>();

    public Task<IdmUser> FindUserByPhoneNumberAsync(Guid applicationId, string phoneNumber)
    {
      return Find(applicationId, user => user.PhoneNumber == phoneNumber);
    }

    public Task<IdmUser> FindByUsernameAsync(Guid applicationId, string userName)
    {
      return Find(applicationId, user => user.UserName == userName);
    }

    public Task<IdmUser> FindUserByLoginProviderAndKeyAsync(Guid applicationId, string loginProvider, string providerKey)
    {
      return Find(applicationId, user => user.ExternalLogin?.LoginProvider == loginProvider && user.ExternalLogin.ProviderKey == providerKey);
    }

    public Task<IdmUser> CreateAsync(Guid applicationId, UserCreateModel model, RequestUser context)
    {
      var user = new IdmUser
      {
        Id = Guid.NewGuid(),
        ApplicationId = applicationId,
        UserName = model.UserName,
        Name = model.Name,
        Email = model.Email,
        PhoneNumber = model.PhoneNumber,
        ExternalLogin = model.UserExternalLogin
      };
      lock (_users)
      {
        _users.Add(user);
      }
      return Task.FromResult(user);
    }

    private Task<IdmUser> Find(Guid applicationId, Func<IdmUser, bool> match)
    {
      lock (_users)
      {
        return Task.FromResult(_users.FirstOrDefault(user => user.ApplicationId == applicationId && match(user)));
      }
    }
  }

  public interface IApplicationService
  {
    Task<ApplicationModel> FindByCodeAsync(string code);
  }

  public class ApplicationService : IApplicationService
  {
    private readonly List<ApplicationModel> _applications;

    public ApplicationService(IConfiguration configuration)
    {
      _applications = configuration.GetSection("Applications").Get<List<ApplicationModel>>() ?? new List<ApplicationModel>();
    }

    public Task<ApplicationModel> FindByCodeAsync(string code)
    {
      return Task.FromResult(_applications.FirstOrDefault(application => application.Code == code));
    }
  }

  public static class ServiceCollectionExtensions
  {
    public static IServiceCollection RegisterUserManagementServices(this IServiceCollection services, IConfiguration configuration)
    {
      services.AddSingleton<IUserService, UserService>();
      services.AddSingleton<IApplicationService>(new ApplicationService(configuration));
      services.AddSingleton<IHttpRequestHelper, HttpRequestHelper>();
      services.AddSingleton<IAuthenticationResponseService, AuthenticationResponseService>();
      return services;
    }
  }
}

namespace GALREVAN.Identity.Business.Authentication
{
  public interface IAuthenticationResponseService
  {
    Task<LoginResponseModel> BuildTokenModel(IdmUser user, bool isPersistSignInLog, Dictionary<string, string> payload);
  }

  public class AuthenticationResponseService : IAuthenticationResponseService
  {
    public Task<LoginResponseModel> BuildTokenModel(IdmUser user, bool isPersistSignInLog, Dictionary<string, string> payload)
    {
      var claims = new Dictionary<string, string>(payload)
      {
        ["sub"] = user.Id.ToString(),
        ["name"] = user.UserName
      };
      var token = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(claims));
      return Task.FromResult(new LoginResponseModel { UserId = user.Id, UserName = user.UserName, Token = token });
    }
  }
}
