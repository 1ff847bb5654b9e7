/*
 * Issues and renews JWTs for API clients. Login sends the credentials to a backend through
 * KrakenD, builds claims from the returned user JSON and signs a 48-hour HMAC-SHA256 token with
 * the JWT:Secret setting. It then records that token as the latest one for the submitted user
 * name. ReLogin takes an authorized bearer token and rejects it if a different token is stored
 * under its idExterno claim. Otherwise it signs a new token with the same claims and stores it.
 * The injected dictionary is shared across requests and guarded by locking on itself.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using DraleTo.Classes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;

namespace DraleTo.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class AccountController : ControllerBase
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Maps a user key to the most recently issued token. Entries are added or overwritten here
        /// but never removed.
        /// </summary>
        private readonly Dictionary<string, string> _userTokens;

        public AccountController(IConfiguration configuration, Dictionary<string, string> userTokens)
        {
            _configuration = configuration;
            _userTokens = userTokens;
        }

        [HttpPost]
        [Route("Login")]
        public async Task<IActionResult> Login([FromBody] Models.Login model)
        {       
            // Credentials travel in the URL path, so each is escaped to keep reserved characters
            // from splitting the path. Null becomes empty.
            var request = KrakenD.NewRequest("login/" + Uri.EscapeDataString(model.usuario ?? string.Empty) + "/" + Uri.EscapeDataString(model.password ?? string.Empty));
            var responseString = await KrakenD.SendKrakenD(this, request, false);

            // A literal JSON null body counts as a failed login, just like an empty one.
            if (string.IsNullOrEmpty(responseString) || responseString == "null")
            {
                return BadRequest("Error de login");
            }
            
            // The result is dynamic, so getTokenClaims reads user.value fields at runtime and a
            // missing field throws there.
            dynamic response = JsonConvert.DeserializeObject<Object>(responseString);

            var authSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["JWT:Secret"]));
            JwtSecurityToken token = new JwtSecurityToken(
                expires: DateTime.Now.AddHours(48),
                claims: getTokenClaims(response),
                signingCredentials: new SigningCredentials(authSigningKey, SecurityAlgorithms.HmacSha256));
            var tokenString = new JwtSecurityTokenHandler().WriteToken(token);

            // The lock covers the whole if/else. Overwriting an existing entry makes any earlier
            // token for this user fail the ReLogin check.
            lock (_userTokens)
            if (_userTokens.ContainsKey(model.usuario))
            {
                 _userTokens[model.usuario] = tokenString;
            }
            else
            {
                _userTokens.Add(model.usuario, tokenString);
            }

            return Ok(
                new
                {
                    token = tokenString,
                    validTo = token.ValidTo
                });
        }

        public class LoginResponse
        {
            public string value { get; set; }
        }

        [Authorize]
        [HttpPost]
        [Route("ReLogin")]
        public IActionResult ReLogin()
        {
            var token = Request.Headers["Authorization"].FirstOrDefault();
            // The prefix check is case-sensitive and needs exactly one space after "Bearer".
            if (token == null || !token.StartsWith("Bearer "))
            {
                return Unauthorized("Token JWT no encontrado.");
            }

            //invalidacion de token
            var tokenWithoutBearer = token.Substring("Bearer ".Length).Trim(); 
            var handler = new JwtSecurityTokenHandler();
            // ReadJwtToken only parses the token here so that its idExterno claim can be read.
            var jsonToken = handler.ReadJwtToken(tokenWithoutBearer);
            
            //Obtener idExterno
            var idExterno = jsonToken.Claims.FirstOrDefault(c => c.Type == "idExterno")?.Value;

            // A user with no stored entry passes. For example, after two logins the first token
            // gets 401 here while the second succeeds.
            lock (_userTokens)
            if (_userTokens.ContainsKey(idExterno) && _userTokens[idExterno] != tokenWithoutBearer)
            {
                return Unauthorized("Sesión invalidada.");
            }

            var authSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["JWT:Secret"]));

            // Copies the caller's current claims, so the original Jti carries over instead of a
            // new one being generated.
            var newToken = new JwtSecurityToken(
                expires: DateTime.Now.AddHours(48),
                claims: User.Claims,
                signingCredentials: new SigningCredentials(authSigningKey, SecurityAlgorithms.HmacSha256));
            var tokenString = new JwtSecurityTokenHandler().WriteToken(newToken);
            // The indexer adds or overwrites, so only this new token passes the next ReLogin
            // check.
            lock (_userTokens) _userTokens[idExterno] = tokenString;

            return Ok(
                new
                {
                    token = tokenString,
                    validTo = newToken.ValidTo
                });
        }
    
        /// <summary>
        /// Expects a "value" object with id, idRol, nombre and idExterno. Each of these goes into
        /// two claim types, and Jti is a new GUID on every call.
        /// </summary>
        private static List<Claim> getTokenClaims(dynamic user){
            var cacheKey = "loggedUser-{0}";
            object userId = user.value.id;
            // For example, an id of 42 gives "loggedUser-42".
            string cacheToken = string.Format(cacheKey, userId);

            var claims = new List<Claim>
            {
                new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
                new Claim(ClaimTypes.UserData, user.value.id.ToString()),
                new Claim(ClaimTypes.Role, user.value.idRol.ToString()),
                new Claim("nombre", user.value.nombre.ToString()),   
                new Claim("name", user.value.nombre.ToString()),       
                new Claim("username", user.value.idExterno.ToString()),
                new Claim("idExterno", user.value.idExterno.ToString()),
                new Claim("idRol", user.value.idRol.ToString()),
                new Claim("id", user.value.id.ToString())
                
            };

            claims.Add(new Claim("cacheToken", cacheToken));

            return claims;
        }

    
    }
}
