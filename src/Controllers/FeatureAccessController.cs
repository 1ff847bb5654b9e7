/*
 * Returns the menu schema for the caller's role by forwarding a GET for menu/schema/{idRol}
 * through KrakenD and passing back the raw response text.
 */
namespace DraleTo.Controllers
{
	using DraleTo.Classes;
	using Microsoft.AspNetCore.Mvc;
	using System;
	using System.Linq;
	using System.Net.Http;
	using System.Threading.Tasks;

	[Route("api/[controller]")]
	[ApiController]
	public class FeatureAccessController : ControllerBase
	{
		[HttpGet("menu")]
		public async Task<object> GetFeatureAccess()
		{
			string url = "";
			try
			{
				// A missing or non-numeric idRol claim throws, and the catch falls back to schema
				// 1; idRol "3" gives menu/schema/3.
				int rolId = Convert.ToInt32(User.Claims.FirstOrDefault(x => x.Type == "idRol").Value);
				url = $"menu/schema/{rolId}";
			}
			catch (Exception)
			{
				url = "menu/schema/1";
			}

			var request = KrakenD.NewRequest(HttpMethod.Get, url);

			var response = await KrakenD.Send(request);

			return response;
		}

	}
}
