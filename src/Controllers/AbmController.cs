/*
 * Exposes a generic table-maintenance API where each action turns its route into an upstream path,
 * builds the request with KrakenD.NewRequest and hands it to KrakenD.SendKrakenD, returning that
 * call's result unchanged. Reads go out with no body. Create, update and delete wrap the client
 * body in a KrakenD.Request tagged with a DO_ action name, key-value calls wrap it in a
 * KeyRequest, and the flow posts forward the body as received. Table names are lowercased before
 * use, while section, campo, key and id segments pass through as given.
 */
using DraleTo.Classes;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace DraleTo.Controllers
{
  /// <summary>
  /// Routes resolve under api/Abm. Where a literal segment and a parameter compete at the same
  /// position, ASP.NET Core prefers the literal, so paths starting with filter, getItem, getEnum,
  /// selectList, delete, keyValue or flow reach their own actions rather than the {tabla} ones.
  /// </summary>
  [Route("api/[controller]")]
  [ApiController]
  [ServiceFilter(typeof(ValidateJwtTokenFilter))]
  public class AbmController : ControllerBase
  {
    [HttpGet("{tabla}/schema")]
    public async Task<object> GetSchema(string tabla)
    {
      // Lowercasing makes Clientes and clientes reach the same upstream path, clientes/schema.
      var request = KrakenD.NewRequest($"{tabla.ToLower()}/schema");

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);
      return jsonResult;
    }

    [HttpGet("{tabla}/{section}/schema")]
    public async Task<object> GetSectionSchema(string tabla, string section)
    {
      // Only tabla is lowercased; section keeps its casing, so Clientes/Items becomes
      // clientes/Items/schema.
      var request = KrakenD.NewRequest($"{tabla.ToLower()}/{section}/schema");

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);
      return jsonResult;
    }

    [HttpGet("{tabla}/{page}/{pageSize}")]
    public async Task<object> Get(string tabla, string page, string pageSize)
    {
      // The upstream path puts pageSize before page, the reverse of the route order: page 2 with
      // pageSize 20 becomes clientes/pageSize/20/page/2. Both stay strings and are not checked as
      // numbers here.
      var request = KrakenD.NewRequest($"{tabla.ToLower()}/pageSize/{pageSize}/page/{page}");

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);
      return jsonResult;
    }

    [HttpGet("filter/{tabla}/{term}")]
    public async Task<object> GetTerm(string tabla, string term)
    {
      // term is a required route segment; the empty branch falls back to the bare table path.
      // Example: Clientes and ana give clientes/filtro/ana.
      var request = KrakenD.NewRequest($"{tabla.ToLower()}{(!string.IsNullOrEmpty(term) ? $"/filtro/{term}" : "")}");

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);
      return jsonResult;
    }

    [HttpGet("getItem/{tabla}")]
    public async Task<object> GetId(string tabla)
    {
      // Without an id no upstream call is made; the action answers at once with a single-value
      // result holding 0.
      return new KrakenD.Result<KrakenD.ResultSingle<int>>(new KrakenD.ResultSingle<int>(0));
    }

    [HttpGet("getItem/{tabla}/{id}")]
    public async Task<object> GetId(string tabla, string id)
    {
      // Fetches the full form of one row, e.g. Clientes and 7 give clientes/7/full.
      var request = KrakenD.NewRequest($"{tabla.ToLower()}/{id}/full");

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);
      return jsonResult;
    }

    [HttpGet("getEnum/{tabla}/{campo}")]
    public async Task<object> GetEnum(string tabla, string campo)
    {
      // A campo shaped like table*field overrides the route's tabla. Only the first * splits:
      // Pais*codigo gives tabla Pais and campo codigo, hence enums/pais/codigo; a leading * leaves
      // tabla empty and yields enums//codigo.
      var idx = campo.IndexOf("*");
      if (idx != -1)
      {
        tabla = campo.Substring(0, idx);
        campo = campo.Substring(idx + 1);
      }

      var request = KrakenD.NewRequest($"enums/{tabla.ToLower()}/{campo}");

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);
      return jsonResult;
    }

    /// <summary>
    /// Shares the GetEnum name with the action above but has its own route; campo is used as given,
    /// not lowercased, ahead of /selectList.
    /// </summary>
    [HttpGet("selectList/{campo}")]
    public async Task<object> GetEnum(string campo)
    {
      var request = KrakenD.NewRequest($"{campo}/selectList");

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);
      return jsonResult;
    }

    [HttpGet("selectList/{campo}/{id}")]
    public async Task<object> GetEnumExt(string campo, string id)
    {
      // id follows selectList, e.g. paises and 3 give paises/selectList/3.
      var request = KrakenD.NewRequest($"{campo}/selectList/{id}");

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);
      return jsonResult;
    }

    [HttpPost("{tabla}")]
    public async Task<object> Post(string tabla, KrakenD.Body data)
    {
      // The body is wrapped with the DO_CREATE action name and serialized with ToJson before going
      // out as a POST to do/{tabla}.
      var request = KrakenD.NewRequest(HttpMethod.Post, $"do/{tabla.ToLower()}", new KrakenD.Request("DO_CREATE", data).ToJson());

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);
      return jsonResult;
    }

    [HttpPost("{tabla}/{section}")]
    public async Task<object> Post(string tabla, string section, KrakenD.Body data)
    {
      // The action name comes from the uppercased section: items gives DO_ADD_ITEMS, while the
      // path do/clientes/items keeps the section's original case.
      var request = KrakenD.NewRequest(HttpMethod.Post, $"do/{tabla.ToLower()}/{section}", new KrakenD.Request($"DO_ADD_{section.ToUpper()}", data).ToJson());

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);
      return jsonResult;
    }

    [HttpPut("{tabla}")]
    public async Task<object> Put(string tabla, KrakenD.Body data)
    {
      // Same do/{tabla} path as the create request; it differs only in the PUT verb and the
      // DO_UPDATE name.
      var request = KrakenD.NewRequest(HttpMethod.Put, $"do/{tabla.ToLower()}", new KrakenD.Request("DO_UPDATE", data).ToJson());

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);
      return jsonResult;
    }

    [HttpPut("{tabla}/{section}")]
    public async Task<object> Put(string tabla, string section, KrakenD.Body data)
    {
      // Section updates use DO_UPDATE_ plus the uppercased section, e.g. DO_UPDATE_ITEMS.
      var request = KrakenD.NewRequest(HttpMethod.Put, $"do/{tabla.ToLower()}/{section}", new KrakenD.Request($"DO_UPDATE_{section.ToUpper()}", data).ToJson());

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);
      return jsonResult;
    }

    /// <summary>
    /// Exposed as POST so the client can send a body, while the upstream request uses the DELETE
    /// verb with DO_DELETE.
    /// </summary>
    [HttpPost("delete/{tabla}")]
    public async Task<object> Delete(string tabla, KrakenD.Body data)
    {
      var request = KrakenD.NewRequest(HttpMethod.Delete, $"do/{tabla.ToLower()}", new KrakenD.Request("DO_DELETE", data).ToJson());

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);
      return jsonResult;
    }

    [HttpPost("delete/{tabla}/{section}")]
    public async Task<object> DeleteSection(string tabla, string section, KrakenD.Body data)
    {
      // Goes upstream as a POST to do/{tabla}/{section}, the same verb and path as the section
      // create; only the DO_DELETE_ prefix in the body tells them apart.
      var request = KrakenD.NewRequest(HttpMethod.Post, $"do/{tabla.ToLower()}/{section}", new KrakenD.Request($"DO_DELETE_{section.ToUpper()}", data).ToJson());

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);
      return jsonResult;
    }

    [HttpPost("keyValue")]
    public async Task<object> PostKeyValue(KrakenD.Body data)
    {
      // With no key in the route, the body alone forms the KeyRequest and goes to keyValue/store;
      // the keyed overload below targets keyValue/create instead.
      var request = KrakenD.NewRequest(HttpMethod.Post, $"keyValue/store", new KrakenD.KeyRequest(data.body).ToJson());

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);

      return jsonResult;
    }

    [HttpPost("keyValue/{key}")]
    public async Task<object> PostKeyValue(string key, KrakenD.Body data)
    {
      // The route key and the body together form the KeyRequest.
      var request = KrakenD.NewRequest(HttpMethod.Post, $"keyValue/create", new KrakenD.KeyRequest(key, data.body).ToJson());

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);

      return jsonResult;
    }

    [HttpPut("keyValue/{key}")]
    public async Task<object> PutKeyValue(string key, KrakenD.Body data)
    {
      var request = KrakenD.NewRequest(HttpMethod.Put, $"keyValue/update", new KrakenD.KeyRequest(key, data.body).ToJson());

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);

      return jsonResult;
    }

    [HttpDelete("keyValue/{key}")]
    public async Task<object> DeleteKeyValue(string key)
    {
      // The key travels only in the upstream path; no body is sent.
      var request = KrakenD.NewRequest(HttpMethod.Delete, $"keyValue/delete/{key}");

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);

      return jsonResult;
    }

    [HttpGet("keyValue/{key}")]
    public async Task<object> GetKeyValue(string key)
    {
      var request = KrakenD.NewRequest(HttpMethod.Get, $"keyValue/get/{key}");

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);

      return jsonResult;
    }

    [HttpGet("flow/{idOperacion}")]
    public async Task<object> GetFlow(int idOperacion)
    {
      // idOperacion is bound as int with no route constraint, so a non-numeric segment fails model
      // binding and ApiController answers 400 before this runs.
      var request = KrakenD.NewRequest(HttpMethod.Get, $"flow/{idOperacion}");

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);

      return jsonResult;
    }

    [HttpPost("flow/{idOperacion}")]
    public async Task<object> PostFlow(int idOperacion, KrakenD.Body data)
    {
      // Unlike the do/ routes, the body string is forwarded as received, with no KrakenD.Request
      // wrapper.
      var request = KrakenD.NewRequest(HttpMethod.Post, $"flow/{idOperacion}", data.body);

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);

      return jsonResult;
    }

    /// <summary>
    /// The literal outputs segment outranks flow/{idOperacion}, so this overload, not the id one,
    /// handles flow/outputs.
    /// </summary>
    [HttpPost("flow/outputs")]
    public async Task<object> PostFlow(KrakenD.Body data)
    {
      var request = KrakenD.NewRequest(HttpMethod.Post, $"flow/outputs", data.body);

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);

      return jsonResult;
    }

    [HttpGet("getNodeTypes")]
    public async Task<object> GetTiposNodos()
    {
      // Requests the full node type list from tiposNodos/full.
      var request = KrakenD.NewRequest(HttpMethod.Get, $"tiposNodos/full");

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);

      return jsonResult;
    }

    [HttpGet("getConectionTypes")]
    public async Task<object> GetTiposConexiones()
    {
      var request = KrakenD.NewRequest(HttpMethod.Get, $"tiposConexiones");

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);

      return jsonResult;
    }
    
    [HttpPost("callAction")]
    public async Task<object> PostCallAction(KrakenD.CallAction data)
    {
      // data.action alone decides the upstream path, and nothing from data is sent as a body.
      var request = KrakenD.NewRequest(HttpMethod.Post, data.action);

      var jsonResult = await KrakenD.SendKrakenD(this, request, true);

      return jsonResult;
    }


  }
}
