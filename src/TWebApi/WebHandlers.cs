/*
 * Web API plumbing with three independent pieces and no shared state. A delegating handler answers
 * CORS preflight OPTIONS requests itself and passes every other method on to the inner handler
 * chain. A content negotiator ignores what the request asks for and always picks one fixed JSON
 * formatter. A formatter moves raw byte arrays into and out of message bodies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace TWebApi {
  /// <summary>
  /// Answers every OPTIONS request (a CORS preflight) with 200 and passes the others on.
  /// </summary>
  public class AllowOptionsHandler : DelegatingHandler {
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
      if (request.Method != HttpMethod.Options)
        return base.SendAsync(request, cancellationToken);

      // No content: under fastcgi-mono-server4 a response with empty content loses its headers (as BadResult's did).
      HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
      response.Headers.Add("Access-Control-Allow-Origin", "*");
      response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
      // Echoes the header names the browser asked to send, joined with ", "; when the request
      // names none, Content-Type and Authorization are allowed.
      response.Headers.Add("Access-Control-Allow-Headers",
        request.Headers.TryGetValues("Access-Control-Request-Headers", out IEnumerable<string> asked) ? string.Join(", ", asked) : "Content-Type, Authorization");
      return Task.FromResult(response);
    }
  }

  /// <summary>
  /// Picks the given formatter as application/json whatever the request asks for.
  /// </summary>
  public class JsonContentNegotiator : IContentNegotiator {
    private readonly JsonMediaTypeFormatter _jsonFormatter;

    public JsonContentNegotiator(JsonMediaTypeFormatter formatter) {
      _jsonFormatter = formatter;
    }

    public ContentNegotiationResult Negotiate(Type type, HttpRequestMessage request, IEnumerable<MediaTypeFormatter> formatters) {
      // The type, request and formatters list are all ignored, so every response goes through the
      // one formatter given to the constructor.
      return new ContentNegotiationResult(_jsonFormatter, new MediaTypeHeaderValue(TapUtil.APLIK_JSON));
    }
  }

  /// <summary>
  /// Reads and writes byte[] bodies as application/octet-stream.
  /// </summary>
  public class BinaryMediaTypeFormatter : MediaTypeFormatter {
    public BinaryMediaTypeFormatter() {
      SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/octet-stream"));
    }

    /// <summary>
    /// Only byte[] is accepted, for both reading and writing.
    /// </summary>
    public override bool CanReadType(Type type) { return type == typeof(byte[]); }
    public override bool CanWriteType(Type type) { return type == typeof(byte[]); }

    public override async Task<object> ReadFromStreamAsync(Type type, Stream readStream, HttpContent content, IFormatterLogger formatterLogger) {
      // Copies the whole body into memory and returns it as one array, so an empty body gives an
      // empty array.
      using (MemoryStream ms = new MemoryStream()) {
        await readStream.CopyToAsync(ms);
        return ms.ToArray();
      }
    }

    public override Task WriteToStreamAsync(Type type, object value, Stream writeStream, HttpContent content, TransportContext transportContext) {
      // A null value writes zero bytes, giving an empty body instead of an exception.
      byte[] data = (byte[])value ?? new byte[0];
      return writeStream.WriteAsync(data, 0, data.Length);
    }
  }
}
