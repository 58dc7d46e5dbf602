using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Web;

public class UrlHelper(IHttpContextAccessor httpContextAccessor)
{
    /// <summary>
    /// The path under the scheme, host and base path of the current request.
    /// </summary>
    public string GetAbsoluteUrl(string path)
    {
        var request = httpContextAccessor.HttpContext!.Request;
        return $"{request.Scheme}://{request.Host}{request.PathBase}{path}";
    }
}
