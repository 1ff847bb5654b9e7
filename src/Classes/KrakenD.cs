/*
 * Builds HTTP requests against a host read from configuration under KrakenD:Host, sends them
 * through one shared SocketsHttpHandler, and returns the response body as a string. Callers create
 * a request with NewRequest, optionally give it a JSON body and a Claims header, then pass it to
 * Send or to the SendKrakenD controller extension. That extension also copies a failing upstream
 * status onto the current HTTP response. The nested classes are payload shapes for Json.NET:
 * Request pairs a Header, holding a primitive name and a fresh transaction GUID, with a JObject
 * body parsed from a Body's string.
 */
namespace DraleTo.Classes
{
	using System;
	using System.Linq;
	using System.Net.Http;
	using System.Text;
	using System.Threading.Tasks;
	using Microsoft.AspNetCore.Http.Extensions;
	using Microsoft.AspNetCore.Mvc;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;

	public static class KrakenD
	{
		private static string Host => Startup.Configuration["KrakenD:Host"];
		/// <summary>
		/// Shared by every HttpClient that Send creates; the clients are built with disposeHandler
		/// false, so disposing a client leaves this handler and its connection pool alive for later
		/// calls.
		/// </summary>
		private static readonly HttpMessageHandler Handler = new SocketsHttpHandler();

		/// <summary>
		/// crea un nuevo request para krakend <br />
		/// Microsoft.AspNetCore.Http.Extensions;
		/// </summary>
		/// <param name="method"></param>
		/// <param name="url"></param>
		/// <returns></returns>
		public static HttpRequestMessage NewRequest(HttpMethod method, string url)
		{
			// Host and url are joined by plain concatenation, so the separating slash must come
			// from one of them; an unset Host leaves a relative string, which the Uri constructor
			// rejects.
			var uri = new System.Uri(Host + url);

			// Turns the absolute URI back into an encoded string, so characters such as spaces in
			// path segments are percent-escaped before the request is built.
			var uriEncoded = UriHelper.Encode(uri);
			var request = new HttpRequestMessage(method, uriEncoded);

			return request;
		}

		public static HttpRequestMessage NewRequest(string url)
		{
			return NewRequest(HttpMethod.Get, url);
		}

		public static HttpRequestMessage NewRequest(HttpMethod method, string url, string content)
		{
			var request = NewRequest(method, url);
			// The content is always labelled application/json in UTF-8, so the caller must pass
			// already-serialized JSON text, such as the output of an IRequest's ToJson.
			request.Content = new StringContent(content, Encoding.UTF8, "application/json");

			return request;
		}

		public static async Task<string> Send(HttpRequestMessage requestMessage)
		{
			using HttpClient client = new HttpClient(Handler, false);
			// A reply slower than 120 seconds makes SendAsync throw instead of returning.
			client.Timeout = new System.TimeSpan(0, 0, 120);
			using var response = await client.SendAsync(requestMessage);
			// The body is returned whatever the status code, so this overload's return value alone
			// does not tell an error reply from a success.
			var result = await response.Content.ReadAsStringAsync();
			return result;
		}

		public static async Task<string> Send(HttpRequestMessage requestMessage, ControllerBase controller)
		{
			using HttpClient client = new HttpClient(Handler, false);
			client.Timeout = new System.TimeSpan(0, 0, 120);
			using var response = await client.SendAsync(requestMessage);

			// On a non-success reply, e.g. 404, the upstream status is written onto the live
			// HttpContext response, and the body is still read and returned for the action to pass
			// on.
			if (!response.IsSuccessStatusCode)
			{
				controller.StatusCode(Convert.ToInt32(response.StatusCode));
				controller.HttpContext.Response.StatusCode = Convert.ToInt32(response.StatusCode);
			}

			var result = await response.Content.ReadAsStringAsync();
			return result;
		}

		/// <summary>
		/// Agrega los headers al request que sera enviado a krakend <br />
		/// Microsoft.AspNetCore.Http
		/// </summary>
		/// <param name="request">HttpRequestMessage</param>
		/// <param name="headers">IHeaderDictionary</param>
		public static void AddHeaders(HttpRequestMessage request, Microsoft.AspNetCore.Http.IHeaderDictionary headers)
		{
			// For an Authorization header, drops the first six characters (the length of "Bearer")
			// and trims, then takes the second dot-separated segment, the token payload, and adds
			// its decoded text as a Claims header; a value with no dot makes the index throw.
			headers.ToList().ForEach(header =>
			{
				if (header.Key == "Authorization")
				{
					request.Headers.Add("Claims", Base64Decode(header.Value.ToString().Substring(6).Trim().Split('.')[1]));
				}
			});
		}

		public static Task<string> SendKrakenD(this ControllerBase controller, HttpRequestMessage requestMessage, bool includeHeaders = true)
		{
			if (includeHeaders)
			{
				// Builds the header from the caller's "id" claim with the value inserted unquoted,
				// so id 42 gives {"id":42}.
				requestMessage.Headers.Add("Claims", "{\"id\":" + controller.User.Claims.FirstOrDefault(x => x.Type == "id").Value + "}");
			}

			return KrakenD.Send(requestMessage, controller);
		}

		public static string Base64Decode(string base64EncodedData)
		{
			//Clean Base64 String before decode
			base64EncodedData = base64EncodedData.Replace('-', '+');
			base64EncodedData = base64EncodedData.Replace('_', '/');
			base64EncodedData = base64EncodedData.Replace('=', '/');
			base64EncodedData = base64EncodedData.Replace(':', '/');
			// Pads with '=' up to a multiple of four, because JWT segments omit padding: a length
			// of 10 gives (4 - 10 % 4) % 4 = 2 pad characters, and a length already divisible by
			// four gets none.
			base64EncodedData = base64EncodedData.PadRight(base64EncodedData.Length + (4 - base64EncodedData.Length % 4) % 4, '=');

			var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
			return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
		}

		public interface IRequest
		{
			/// <summary>
			/// Retorna un objeto serializado en string
			/// </summary>
			/// <returns></returns>
			string ToJson();
		}

		public class KeyRequest : IRequest
		{
			/// <summary>
			/// Lower-case property names carry straight into the JSON, giving
			/// {"value":...,"key":...}.
			/// </summary>
			public string value { get; set; }
			public string key { get; set; }
			public KeyRequest() { }
			public KeyRequest(string value)
			{
				this.value = value;
			}
			public KeyRequest(string key, string value)
			{
				this.key = key;
				this.value = value;
			}
			public string ToJson()
			{
				return JsonConvert.SerializeObject(this);
			}
		}

		/// <summary>
		/// Modelo correspondiente a los datos enviados a krakend
		/// </summary>
		public class Request : IRequest
		{
			/// <summary>
			/// Forma de diferenciar el tipo de request en la api
			/// </summary>
			public Header header { get; set; }
			/// <summary>
			/// Datos a envias por el request dependeran del header primitive
			/// </summary>
			public JObject body { get; set; }
			public Request() { }

			/// <summary>
			/// Constructor de Request
			/// </summary>
			/// <param name="primitive">Utilizar Constantes.Api.Primitivas</param>
			/// <param name="data"></param>
			public Request(string primitive, Body data)
			{
				header = new Header(primitive);
				// data and its body string must be non-null and hold a JSON object, otherwise this
				// call throws.
				body = JsonConvert.DeserializeObject<JObject>(data.body);
			}

			public string ToJson()
			{
				return JsonConvert.SerializeObject(this);
			}
		}

		/// <summary>
		/// Encabezado del Request para la api <br />
		/// primitive: Utilizar Constantes.Api.Primitivas
		/// </summary>
		public class Header
		{
			public string primitive { get; set; }
			public int expirationMilliseconds { get; set; }
			public string transactionId { get; set; }

			public Header(string primitive)
			{
				this.expirationMilliseconds = 0;
				// Every Header gets a new random GUID, so two requests with the same primitive
				// still differ in transactionId; expirationMilliseconds is fixed at 0.
				this.transactionId = Guid.NewGuid().ToString();
				this.primitive = primitive;
			}
		}

		public class Body
		{
			/// <summary>
			/// Cuerpo de la respuesta
			/// </summary>
			public string body { get; set; }
			public Body() { }
		}

		public class CallAction
		{
			public string action { get; set; }
			public CallAction() { }
		}

		public class Result<T>
		{
			public T value { get; set; }
			public Result(T value)
			{
				this.value = value;
			}
		}

		public class ResultSingle<T>
		{
			public T id { get; set; }
			public ResultSingle(T id)
			{
				this.id = id;
			}
		}
	}
}
