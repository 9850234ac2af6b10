using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace TWebApi {
  /// <summary>
  /// Admits "Authorization: Basic base64(userId:pin)" when pin is the one that login computes from
  /// the user id; answers 401 to anything else.
  /// </summary>
  public class BasicAuthenticationFilter : AuthorizationFilterAttribute {
    public override void OnAuthorization(HttpActionContext actionContext) {
      AuthenticationHeaderValue auth = actionContext.Request.Headers.Authorization;
      if (auth == null || !string.Equals(auth.Scheme, "Basic", StringComparison.OrdinalIgnoreCase) || !IsValid(auth.Parameter))
        actionContext.Response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
    }

    private static bool IsValid(string parameter) {
      string credentials;
      try {
        credentials = Encoding.UTF8.GetString(Convert.FromBase64String(parameter ?? string.Empty));
      } catch (FormatException) {
        return false;
      }
      int at = credentials.IndexOf(':');
      if (at < 0 || !uint.TryParse(credentials.Substring(0, at), out uint id))
        return false;
      return credentials.Substring(at + 1) == Pin(id);
    }

    /// <summary>
    /// The same as Program.Login's cardPins.
    /// </summary>
    private static string Pin(uint id) {
      decimal codeRand = id * 1.90817263544536271809m;
      return Math.Truncate((codeRand - Math.Truncate(codeRand)) * new decimal(100000)).ToString();
    }
  }
}
