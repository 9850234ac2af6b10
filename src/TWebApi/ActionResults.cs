/*
 * Web API action results that build HttpResponseMessage objects directly. They cover JSON through
 * a shared Jil formatter, HTML and plain-text strings, and files streamed from disk with a MIME
 * type taken from the extension. BadResult and its subclasses all answer 400 and differ only in
 * the prefix placed before the message. Each subclass constructor fills the protected prefix and
 * message fields that BadResult.ExecuteAsync joins.
 */
using System;
using System.Text;
using System.Web.Http;
using System.Net;
using System.Net.Http;
using Jil;

namespace TWebApi {
  public class JsonResult<T> : IHttpActionResult {
    private T _data;
    /// <summary>
    /// A static field in a generic class exists once per closed type T, so each JsonResult&lt;T&gt;
    /// has its own formatter with default Jil options.
    /// </summary>
    private static readonly JilFormatter1.JilMediaTypeFormatter _jilFormatter = new JilFormatter1.JilMediaTypeFormatter();

    public JsonResult(T data) {
      _data = data;
    }

    public System.Threading.Tasks.Task<HttpResponseMessage> ExecuteAsync(System.Threading.CancellationToken cancellationToken) {
      // ObjectContent serializes _data only when the content is written, labelled with the
      // TapUtil.APLIK_JSON media type.
      return System.Threading.Tasks.Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ObjectContent<T>(_data, _jilFormatter, TapUtil.APLIK_JSON )});
    }
  }

  public class HtmlResult : IHttpActionResult {
    private string _html;
    public HtmlResult(string html) {
      _html = html;
    }

    public System.Threading.Tasks.Task<HttpResponseMessage> ExecuteAsync(System.Threading.CancellationToken cancellationToken) {
      return System.Threading.Tasks.Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(_html, Encoding.UTF8, TapUtil.TEXT_HTML)});
    }
  }  

  public class FileResult : IHttpActionResult {
    private string _filePath;

    public FileResult(string filePath) {
      if (filePath == null)
        throw new ArgumentNullException(nameof(filePath));
      this._filePath = filePath;
    }

    public System.Threading.Tasks.Task<HttpResponseMessage> ExecuteAsync(System.Threading.CancellationToken cancellationToken) {
      // The file is opened at execution rather than construction, so a missing file throws here;
      // StreamContent disposes the stream along with the response.
      HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(System.IO.File.OpenRead(_filePath)) };
      // MimeMapping maps the extension, such as ".pdf", and falls back to application/octet-stream
      // for unknown ones.
      string mimType = System.Web.MimeMapping.GetMimeMapping(System.IO.Path.GetExtension(_filePath));
      response.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mimType);
      return System.Threading.Tasks.Task.FromResult(response);
    }
  }

  public class BadResult : IHttpActionResult {
    protected string _prefix;
    protected string _message;

    public BadResult() {
      // With both fields empty, the parameterless result is a 400 with no body.
      _prefix =_message = string.Empty;
    }

    public BadResult(string message) {
      _prefix = string.Empty;
      _message = message;
    }
    
    public System.Threading.Tasks.Task<HttpResponseMessage> ExecuteAsync(System.Threading.CancellationToken cancellationToken) {
      // fastcgi-mono-server4 turns a 400 with empty content into a 200: an empty message goes without content.
      string text = _prefix + _message;
      return System.Threading.Tasks.Task.FromResult(new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = text.Length == 0 ? null : new StringContent(text, Encoding.UTF8, TapUtil.TEXT_PLAIN) });
    }
  }

  public class InfoResult : BadResult {
    public InfoResult(string message) {
      _prefix = TapUtil.INFO_PREFIX;
      _message = message;
    }
  }

  public class WarnResult : BadResult {
    public WarnResult(string message) {
      _prefix = TapUtil.WARN_PREFIX;
      _message = message;
    }
  }
  public class DangerResult : BadResult {
    public DangerResult(string message) {
      _prefix = TapUtil.DANG_PREFIX;
      _message = message;
    }
  }

  public class ErrorResult : BadResult {
    public ErrorResult(Exception ex) {
      _prefix = TapUtil.ERR_PREFIX;
      // The stack trace is added, after a blank line, only when debugging is enabled for the
      // current HTTP request.
      _message = TLibs.TString.Message(ex) + (System.Web.HttpContext.Current.IsDebuggingEnabled ? "\r\n\r\n" + ex.StackTrace : string.Empty);
    }

    public ErrorResult(string msg) {
      _prefix = TapUtil.ERR_PREFIX;
      _message = msg;
    }
  }
}
