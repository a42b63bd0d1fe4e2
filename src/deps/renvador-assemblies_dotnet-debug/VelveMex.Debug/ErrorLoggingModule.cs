/*
 * An HTTP module that, once Init subscribes it to the application's Error event, sends each
 * unhandled request error to ExceptionLogger along with the full request URL.
 */
using System;
using System.Web;

namespace VelveMex.Debug
{
  public class ErrorLoggingModule : IHttpModule
  {
    public void Init(HttpApplication app)
    {
      app.Error += new EventHandler(this.OnError);
    }

    // handler
    public void OnError(object obj, EventArgs args)
    {
    	try 
    	{
    		HttpContext ctx = HttpContext.Current;
    		Exception lastError = ctx.Server.GetLastError();
    		// Unwraps only one level, so a wrapper's inner exception is logged in place of the
    		// wrapper.
    		Exception exc = lastError.InnerException ?? lastError;
    		string pathAndQuery = ctx.Request.Url.ToString();
    		// The URL is passed as the methodSignature argument, so it is recorded at Error level
    		// in that field.
    		ExceptionLogger.Instance.Log(exc, pathAndQuery);
    	}
    	catch {}
    }

    public void Dispose() { }
  }
}
