// Stand-in for the maker's GALREVAN.Framework package, which no registry serves: only what the service calls.
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using GALREVAN.Framework.Constants;
using GALREVAN.Framework.Models;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Results;
using GALREVAN.Framework.ApiUtils.Utils;

namespace GALREVAN.Framework.Constants
{
  public static class HeaderConstants
  {
    public const string ApplicationId = "X-ApplicationId";
  }
}

namespace GALREVAN.Framework.Models
{
  public enum Code
  {
    Success = 200,
    Unauthorized = 401,
    Forbidden = 403
  }

  public class CoreExceptionModel : Exception
  {
    public CoreExceptionModel(string message, Code code, object data) : base(message)
    {
      Code = code;
    }

    public Code Code { get; }
  }

  public class RequestUser
  {
    public Guid ApplicationId { get; set; }
    public Guid UserId { get; set; }
  }
}

namespace GALREVAN.Framework.ApiUtils.Responses
{
  public class Response
  {
    public Code Code { get; set; }
    public string Message { get; set; }
  }

  public class ResponseObject<T> : Response
  {
    public ResponseObject(T data)
    {
      Code = Code.Success;
      Message = "Success";
      Data = data;
    }

    public T Data { get; set; }
  }
}

namespace GALREVAN.Framework.ApiUtils.Utils
{
  public static class ResponseUtils
  {
    public static Response CreateResponseError(Code code, string message)
    {
      return new Response { Code = code, Message = message };
    }
  }

  public static class RequestUserUtils
  {
    public static RequestUser CreateRequestUser(Guid applicationId, Guid userId)
    {
      return new RequestUser { ApplicationId = applicationId, UserId = userId };
    }
  }

  public interface IHttpRequestHelper
  {
    Guid? GetApplicationId(HttpRequest request);
  }

  public class HttpRequestHelper : IHttpRequestHelper
  {
    public Guid? GetApplicationId(HttpRequest request)
    {
      return Guid.TryParse(request.Headers[HeaderConstants.ApplicationId], out var applicationId) ? applicationId : null;
    }
  }
}

namespace GALREVAN.Framework.ApiUtils.Results
{
  public static class ResponseResult
  {
    public static IActionResult Create(Response response)
    {
      return new ObjectResult(response) { StatusCode = (int)response.Code };
    }
  }
}

namespace GALREVAN.Framework.ApiUtils.Controllers
{
  public abstract class ApiControllerBase : ControllerBase
  {
    private readonly IHttpRequestHelper _httpRequestHelper;
    private readonly ILogger _logger;

    protected ApiControllerBase(IHttpRequestHelper httpRequestHelper, ILogger logger)
    {
      _httpRequestHelper = httpRequestHelper;
      _logger = logger;
    }

    protected async Task<IActionResult> ExecuteFunction<T>(Func<Guid?, Task<T>> function)
    {
      try
      {
        var result = await function(_httpRequestHelper.GetApplicationId(Request));
        return result as IActionResult ?? ResponseResult.Create(result as Response);
      }
      catch (CoreExceptionModel exception)
      {
        _logger.LogWarning(exception, "Request failed with {Code}", exception.Code);
        return ResponseResult.Create(ResponseUtils.CreateResponseError(exception.Code, exception.Message));
      }
    }
  }
}
