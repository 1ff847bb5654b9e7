/*
 * Returns 401 for an action unless its bearer token exactly matches the one stored for its user in
 * a dictionary passed in at construction. A token therefore stops passing once another token is
 * stored for that user or the entry is removed. ReadJwtToken only parses the token, and its
 * idExterno claim selects the entry to compare against.
 */
namespace DraleTo.Classes
{
	using System;
	using System.Collections.Generic;
	using System.IdentityModel.Tokens.Jwt;
	using System.Linq;
	using System.Text;
	using System.Threading.Tasks;
	using Microsoft.AspNetCore.Mvc;
	using Microsoft.AspNetCore.Mvc.Controllers;
	using Microsoft.AspNetCore.Mvc.Filters;

	public class ValidateJwtTokenFilter : IAsyncActionFilter
	{
		private readonly Dictionary<string, string> _userTokens;

		public ValidateJwtTokenFilter(Dictionary<string, string> userTokens)
		{
			_userTokens = userTokens;
		}

		public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
		{
			// Obtener el token JWT del header de la solicitud
			var request = context.HttpContext.Request;
			var authHeader = request.Headers["Authorization"].FirstOrDefault();
			if (authHeader == null || !authHeader.StartsWith("Bearer "))
			{
				context.Result = new UnauthorizedObjectResult("Token JWT no encontrado.");
				return;
			}
			var token = authHeader.Substring("Bearer ".Length).Trim();

			// Decodificar el token JWT y obtener el ID del usuario
			var tokenHandler = new JwtSecurityTokenHandler();
			JwtSecurityToken jwtToken = null;
			try { jwtToken = tokenHandler.ReadJwtToken(token); } catch (ArgumentException) { } // token mal formado: sin usuario
			var userIdClaim = jwtToken?.Claims.FirstOrDefault(c => c.Type == "idExterno");
			var userId = userIdClaim?.Value;
			// The check and the read run under one lock, so they see the same dictionary state.
			lock (_userTokens)
			if (userId == null || !_userTokens.ContainsKey(userId) || _userTokens[userId] != token)
			{
				context.Result = new UnauthorizedObjectResult("Sesión invalidada.");
				return;
			}
			// Only when every check passes does the action run; the early returns set
			// context.Result and skip it.
			await next();
		}
	}
}
