using System.Collections.Generic;
using System.Net;
using System.Text;

namespace nbasic
{
	/// <summary>
	/// A small HTTP server: each request is answered with the page HtmlDocClass builds for its
	/// route. Requests are served one by one on the thread that calls Start, since the page
	/// callback re-enters the interpreter.
	/// </summary>
	public class HttpListenerClass
	{
		private HttpListener listener;
		private HtmlDocClass document;

		public HttpListenerClass(string[] prefixes, Dictionary<string, string> routeMap, GetHtmlResponse callback)
		{
			listener = new HttpListener();
			foreach (string prefix in prefixes)
			{
				listener.Prefixes.Add(prefix);
			}
			document = new HtmlDocClass(routeMap, callback);
		}

		public void Start()
		{
			listener.Start();
			while (listener.IsListening)
			{
				HttpListenerContext context = listener.GetContext();
				byte[] body = Encoding.UTF8.GetBytes(document.GetDocument(context.Request));
				context.Response.ContentType = "text/html; charset=utf-8";
				context.Response.ContentLength64 = body.Length;
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}
	}
}
