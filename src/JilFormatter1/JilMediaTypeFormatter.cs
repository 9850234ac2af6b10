/*
 * Plugs Jil into the Web API formatting pipeline as a JSON formatter that accepts every type for
 * both reading and writing. Writing serializes straight to the response stream with the instance's
 * Jil options. Reading wraps the request stream in a reader and calls a per-type delegate from
 * JilExtensions. That delegate builds the generic JSON.Deserialize<T> call for the runtime type
 * once and caches it for later requests.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using System.Collections.Concurrent;
using System.Reflection;
using System.Linq.Expressions;
using Jil;
using System.Threading.Tasks;

namespace JilFormatter1 {
  public class JilMediaTypeFormatter : MediaTypeFormatter {
    private readonly Options _options;

    private static readonly MediaTypeHeaderValue jsonMimeType = new MediaTypeHeaderValue("application/json");
    private static readonly MediaTypeHeaderValue textJsonMimeType = new MediaTypeHeaderValue("text/json");

    /// <summary>
    /// The write finishes synchronously before this is returned, so one shared completed task can
    /// serve every call.
    /// </summary>
    private static readonly Task<bool> booleanTask = Task.FromResult(true);

    public JilMediaTypeFormatter(Options options) :base() {
      _options = options;
      SupportedMediaTypes.Add(jsonMimeType);
      SupportedMediaTypes.Add(textJsonMimeType);
      // throwOnInvalidBytes makes malformed request bytes raise an error instead of being silently
      // replaced.
      SupportedEncodings.Add(new UTF8Encoding(false, throwOnInvalidBytes: true));
      SupportedEncodings.Add(new UnicodeEncoding(bigEndian: false, byteOrderMark: true, throwOnInvalidBytes: true));
    }

    public JilMediaTypeFormatter() : this(CreateOptions()) { }

    private static Jil.Options CreateOptions() {
      // The defaults give ISO 8601 dates and verbatim member names, and DateTimes of unspecified
      // kind are treated as local.
      return new Options(false, false, false, DateTimeFormat.ISO8601, false, UnspecifiedDateTimeKindBehavior.IsLocal, SerializationNameFormat.Verbatim);
    }

    /// <summary>
    /// Any type is accepted here, so a type Jil cannot handle fails only when serialization
    /// actually runs.
    /// </summary>
    public override bool CanReadType(Type type) { return true; }
    public override bool CanWriteType(Type type) { return true; }

    public override Task<object> ReadFromStreamAsync(Type type, Stream input, HttpContent content, IFormatterLogger formatterLogger) {
      StreamReader reader = new StreamReader(input);

      // Deserialization runs synchronously, and the task is already completed when returned.
      return System.Threading.Tasks.Task.FromResult(JilExtensions.Deserializer(type).Invoke(reader, _options));
      
    }

    public override Task WriteToStreamAsync(Type type, object value, Stream output, HttpContent content, System.Net.TransportContext transportContext) {
      var writer = new StreamWriter(output);

      JSON.Serialize(value, writer, _options);
      // StreamWriter buffers its text, so without Flush the body could be truncated or empty.
      writer.Flush();

      return booleanTask;
    }
  }
}

internal static class JilExtensions {
  /// <summary>
  /// Keyed by target type, so reflection and compilation happen once per type rather than once per
  /// request.
  /// </summary>
  private static readonly ConcurrentDictionary<Type, Func<TextReader, Options, object>> _desCache;
  private static readonly MethodInfo _defDeserializeMethod;

  static JilExtensions() {
    // Resolves the generic Deserialize<T>(TextReader, Options) definition, which MakeGenericMethod
    // closes for each requested type.
    _defDeserializeMethod = typeof(JSON).GetMethod("Deserialize", new[] { typeof(TextReader), typeof(Options) });
    _desCache = new ConcurrentDictionary<Type, Func<TextReader, Options, object>>();
  }

  public static Func<TextReader, Options, object> Deserializer(Type type) {
    return _desCache.GetOrAdd(type, GetDeserializeDelegate);
  }

  private static Func<TextReader, Options, object> GetDeserializeDelegate(Type returnType) {
    if (returnType.IsValueType) {
      // A value-type return is not covariant with object, so the compiled call boxes it.
      ParameterExpression reader = Expression.Parameter(typeof(TextReader)), options = Expression.Parameter(typeof(Options));
      Expression call = Expression.Call(_defDeserializeMethod.MakeGenericMethod(returnType), reader, options);
      return Expression.Lambda<Func<TextReader, Options, object>>(Expression.Convert(call, typeof(object)), reader, options).Compile();
    }
    // For reference types, delegate return covariance lets Deserialize<T> bind directly to a Func
    // returning object, with no wrapper.
    var deserialize = (Func<TextReader, Options, object>)_defDeserializeMethod.MakeGenericMethod(returnType).CreateDelegate(typeof(Func<TextReader, Options, object>));
    return deserialize;
  }
}
