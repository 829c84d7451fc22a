using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace nbasic
{
	/// <summary>
	/// Fetches pages and posts forms; the body of each answer goes to the callback before the
	/// returned Task completes.
	/// </summary>
	public class HttpClientClass
	{
		private HttpClient client = new HttpClient();

		public async Task Get(string url, ReceiveFromHttp callback)
		{
			string text = await client.GetStringAsync(url).ConfigureAwait(false);
			callback(text);
		}

		/// <summary>
		/// data is a form in its encoded shape, e.g. "name=a&amp;age=3".
		/// </summary>
		public async Task Post(string url, string data, ReceiveFromHttp callback)
		{
			var content = new StringContent(data, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
			HttpResponseMessage response = await client.PostAsync(url, content).ConfigureAwait(false);
			callback(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
		}
	}
}
