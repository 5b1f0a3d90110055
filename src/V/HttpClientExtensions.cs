using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace V
{
	/// <summary>
	/// Provides helpful extension methods for absent functions in <see cref="HttpClient"/>.
	/// </summary>
	public static class HttpClientExtensions
	{
        /// <summary>
        /// Performs a PATCH request.
        /// </summary>
        /// <param name="httpClient">The HttpClient instance</param>
        /// <param name="url">The URL in string format. Base url can be set in HttpClient.BaseAddress property</param>
        /// <param name="data">An arbitrary type .NET object. It will convert into JSON using JsonConvert.SerializeObject()</param>
        /// <returns></returns>
        public static Task<HttpResponseMessage> PatchJsonAsync<T>(this HttpClient httpClient, string url, T data)
        {
            // Uses default JsonConvert settings; null data serializes to the text null.
            var dataAsString = JsonConvert.SerializeObject(data);
            return PatchAsStringAsync(httpClient, url, dataAsString);
        }


        /// <summary>
        /// Performs a PATCH request with a string-only payload.
        /// </summary>
        /// <param name="httpClient">The HttpClient instance</param>
        /// <param name="url">The URL in string format. Base url can be set in HttpClient.BaseAddress property</param>
        /// <param name="data">A JSON string. It will be inserted without any type checks</param>
        /// <returns></returns>
        public static async Task<HttpResponseMessage> PatchAsStringAsync(this HttpClient httpClient, string url, string data)
        {
            var content = new StringContent(data, System.Text.Encoding.UTF8);
            // Replaces the text/plain type that StringContent sets, which also drops its charset
            // parameter; the body is still UTF-8.
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            var method = new HttpMethod("PATCH");
            // A null URI from CreateUri makes HttpClient send the request to BaseAddress.
            var request = new HttpRequestMessage(method, CreateUri(url))
            {
                Content = content
            };

            // Non-2xx statuses throw HttpRequestException instead of being returned.
            return (await httpClient.SendAsync(request)).EnsureSuccessStatusCode();
        }


        /// <summary>
        /// Performs a PATCH request.
        /// </summary>
        /// <param name="httpClient">The HttpClient instance</param>
        /// <param name="url">The URL in string format. Base url can be set in HttpClient.BaseAddress property</param>
        /// <returns></returns>
        public static async Task<HttpResponseMessage> PatchAsync(this HttpClient httpClient, string url)
        {
            var method = new HttpMethod("PATCH");
            // No body is sent.
            var request = new HttpRequestMessage(method, CreateUri(url));

            return (await httpClient.SendAsync(request)).EnsureSuccessStatusCode();
        }


        /// <summary>
        /// Performs a DELETE request.
        /// </summary>
        /// <param name="httpClient">The HttpClient instance</param>
        /// <param name="url">The URL in string format. Base url can be set in HttpClient.BaseAddress property</param>
        /// <param name="data">An arbitrary type .NET object. It will convert into JSON using JsonConvert.SerializeObject()</param>
        /// <returns></returns>
        public static Task<HttpResponseMessage> DeleteJsonAsync<T>(this HttpClient httpClient, string url, T data)
        {
            var dataAsString = JsonConvert.SerializeObject(data);
            return DeleteAsStringAsync(httpClient, url, dataAsString);
        }


        /// <summary>
        /// Performs a DELETE request with a string-only payload.
        /// </summary>
        /// <param name="httpClient">The HttpClient instance</param>
        /// <param name="url">The URL in string format. Base url can be set in HttpClient.BaseAddress property</param>
        /// <param name="data">A JSON string. It will be inserted without any type checks</param>
        /// <returns></returns>
        public static async Task<HttpResponseMessage> DeleteAsStringAsync(this HttpClient httpClient, string url, string data)
        {
            var content = new StringContent(data, System.Text.Encoding.UTF8);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // HttpClient.DeleteAsync takes no content, so a DELETE with a body is built by hand.
            var method = new HttpMethod("DELETE");
            var request = new HttpRequestMessage(method, CreateUri(url))
            {
                Content = content
            };

            return (await httpClient.SendAsync(request)).EnsureSuccessStatusCode();
        }


        /// <summary>
        /// Performs a POST request.
        /// </summary>
        /// <param name="httpClient">The HttpClient instance</param>
        /// <param name="url">The URL in string format. Base url can be set in HttpClient.BaseAddress property</param>
        /// <param name="data">An arbitrary type .NET object. It will convert into JSON using JsonConvert.SerializeObject()</param>
        /// <param name="ensureSuccessStatusCode"></param>
        /// <returns></returns>
        public static Task<HttpResponseMessage> PostAsJsonAsync<T>(this HttpClient httpClient, string url, T data, bool ensureSuccessStatusCode = true)
        {
            var dataAsString = JsonConvert.SerializeObject(data);
            return PostAsStringAsync(httpClient, url, dataAsString, ensureSuccessStatusCode);
        }


        /// <summary>
        /// Performs a PUT request.
        /// </summary>
        /// <param name="httpClient">The HttpClient instance</param>
        /// <param name="url">The URL in string format. Base url can be set in HttpClient.BaseAddress property</param>
        /// <param name="data">An arbitrary type .NET object. It will convert into JSON using JsonConvert.SerializeObject()</param>
        /// <returns></returns>
        public static Task<HttpResponseMessage> PutAsJsonAsync<T>(this HttpClient httpClient, string url, T data)
        {
            var dataAsString = JsonConvert.SerializeObject(data);
            return PutAsStringAsync(httpClient, url, dataAsString);
        }


        /// <summary>
        /// Performs a PUT request with a string-only payload.
        /// </summary>
        /// <param name="httpClient">The HttpClient instance</param>
        /// <param name="url">The URL in string format. Base url can be set in HttpClient.BaseAddress property</param>
        /// <param name="data">A JSON string. It will be inserted without any type checks</param>
        public static async Task<HttpResponseMessage> PutAsStringAsync(this HttpClient httpClient, string url, string data)
        {
            var content = new StringContent(data, System.Text.Encoding.UTF8);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            // Unlike the PATCH and DELETE helpers, url goes to HttpClient as a string, not through
            // CreateUri.
            return (await httpClient.PutAsync(url, content)).EnsureSuccessStatusCode();
        }


        /// <summary>
        /// Performs a GET request.
        /// </summary>
        /// <param name="httpClient">The HttpClient instance</param>
        /// <param name="url">The URL in string format. Base url can be set in HttpClient.BaseAddress property</param>
        /// <returns></returns>
        public static async Task<T> GetAsJsonAsync<T>(this HttpClient httpClient, string url)
        {
            var result = await httpClient.GetAsync(url);
            // Fails before the body is read, so error bodies are never deserialized.
            result.EnsureSuccessStatusCode();
            return await ReadAsJsonAsync<T>(result.Content);
        }


        /// <summary>
        /// Performs a POST request with a string-only payload.
        /// </summary>
        /// <param name="httpClient">The HttpClient instance</param>
        /// <param name="url">The URL in string format. Base url can be set in HttpClient.BaseAddress property</param>
        /// <param name="data">A JSON string. It will be inserted without any type checks</param>
        /// <param name="ensureSuccessStatusCode"></param>
        /// <returns></returns>
        public static async Task<HttpResponseMessage> PostAsStringAsync(this HttpClient httpClient, string url, string data, bool ensureSuccessStatusCode = true)
        {
            var content = new StringContent(data, System.Text.Encoding.UTF8);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            var result = await httpClient.PostAsync(url, content);
            // With ensureSuccessStatusCode false, every status is returned and the caller must
            // check it.
            if (!ensureSuccessStatusCode)
                return result;

            return result.EnsureSuccessStatusCode();
        }


        /// <summary>
        /// Reads all of the content's data as a string, then deserializes from JSON into the specified type T.
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public static async Task<T> ReadAsJsonAsync<T>(this HttpContent content)
        {
            // The whole body is buffered as a string before parsing.
            var rawString = await content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(rawString);
        }


        /// <summary>
        /// Parses the response's Set-Cookie header into an IDictionary.
        /// </summary>
        public static IDictionary<string, string> Cookies(this HttpResponseMessage response, Uri uri)
        {
            // Keys are cookie names and values are their raw values; a later header with the same
            // name overwrites an earlier one.
            var cookieHeader = new Dictionary<string, string>();

            if (response.Headers.TryGetValues("Set-Cookie", out var headers))
            {
                foreach(var header in headers)
                {
                    // Only the first segment containing '=' is kept, normally the name=value pair;
                    // the break skips attributes such as Path.
                    foreach(var cookie in header.Split(';'))
                    {
                        if(cookie.Contains("="))
                        {
                            // The limit of 2 keeps any '=' inside the value, so "id=a=b" gives key
                            // "id" and value "a=b". Names and values are not trimmed.
                            var split = cookie.Split('=', 2);
                            cookieHeader[split[0]] = split[1];
                            break;
                        }
                    }
                }
            }


            return cookieHeader;
        }


        /// <summary>
        /// Wraps the specified URL in a System.Uri instance. Can be null or string.Empty.
        /// </summary>
        private static Uri CreateUri(string uri)
		{
			// Null or empty yields no URI, so the request goes to BaseAddress itself.
			if (string.IsNullOrEmpty(uri))
				return null;

			// RelativeOrAbsolute lets relative URLs resolve against HttpClient.BaseAddress.
			return new Uri(uri, UriKind.RelativeOrAbsolute);
		}
	}
}
