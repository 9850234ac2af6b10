using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace TWebApi {
  public static class THttp {
    private static readonly HttpClient _client = new HttpClient();

    /// <summary>
    /// Posts body as JSON to baseUrl + path and returns the response text whatever its status.
    /// </summary>
    public static async Task<string> PostStringAsync(string baseUrl, string path, string body) {
      using (HttpResponseMessage response = await _client.PostAsync(baseUrl.TrimEnd('/') + path, new StringContent(body, Encoding.UTF8, TapUtil.APLIK_JSON))) {
        return await response.Content.ReadAsStringAsync();
      }
    }
  }
}
