/*
 * Extends HttpClient with a helper that posts a Json.NET token as a JSON request body.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

public static class HttpClientExtensions
{
	public static async Task<HttpResponseMessage> PostJsonAsync(this HttpClient client, string requestUri, JToken json)
	{
		// Formatting.None drops indentation, so the posted body is compact.
		return await client.PostAsync(requestUri, new StringContent(json.ToString(Formatting.None), Encoding.UTF8, "application/json"));
	}
}
