/*
 * Serves HTML for an HttpListener request. The request's raw URL is compared with each route map
 * key, and on a match the callback receives the mapped value with the request and its string is
 * returned. Unmatched URLs get RouteNotFoundMessage, which the constructor presets.
 */
using System.Net;
using System.Collections.Generic;

namespace nbasic
{
	public class HtmlDocClass
	{
        public string RouteNotFoundMessage { get; set; }
        private Dictionary<string, string> routeMap;
        public GetHtmlResponse callback = null;

		public HtmlDocClass(Dictionary<string, string> routeMap, GetHtmlResponse callback)
		{
            this.routeMap = routeMap;
            this.callback = callback;
            this.RouteNotFoundMessage = "<html><body><h1>Request route does not found.</h1></body></html>";
		}
        public string GetDocument(HttpListenerRequest request)
        {
            var url = request.RawUrl;
            foreach (string path in routeMap.Keys)
            {
                // Matching is exact and case-sensitive, and RawUrl includes any query string, so
                // /a?x=1 does not match /a.
                if (path == url)
                {
                    return this.callback(routeMap[url],request);
                }
            }
            return RouteNotFoundMessage;
        }
	}
}
