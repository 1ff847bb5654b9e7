// Stand-in for the KrakenD API gateway and the services behind it, which can't be had here.
// It keeps its state in memory, seeded at start from datos.json beside it, and answers the paths
// that the back end calls, each wrapped as {"value": ...}; it listens where the back end's
// KrakenD:Host (src/appsettings.json) points, unless --urls says otherwise.
using System.Text.Json.Nodes;

// Answers the back end's gateway calls from JSON held in memory. Table rows sit in the seeded
// tablas object under a table or table/section key. Schemas, the menu and the node and connection
// types are read from the same data. Stored keys, flows and per-name action counters live in
// dictionaries that start empty. A middleware first requires a Claims header whose JSON carries an
// integer id, except under /login/ and /menu/schema/, and keeps that id in Items for the action
// route. It then lets only one request at a time past the semaphore, so handlers that change the
// shared collections do not overlap.
var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddJsonFile(Path.GetFullPath(Path.Combine(builder.Environment.ContentRootPath, "../../src/appsettings.json")), true).AddCommandLine(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? builder.Configuration["KrakenD:Host"]!);
var app = builder.Build();

var opciones = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
var datos = JsonNode.Parse(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "datos.json")), opciones)!;
var tablas = datos["tablas"]!.AsObject(); // los items de una seccion, bajo "tabla/seccion"
var esquemas = datos["esquemas"]!.AsObject();
var claves = new Dictionary<string, string>();
var flujos = new Dictionary<int, JsonNode>();
var veces = new Dictionary<string, int>();
var turno = new SemaphoreSlim(1);

app.Use(async (ctx, next) =>
{
	int? idUsuario = null;
	try { idUsuario = JsonNode.Parse(ctx.Request.Headers["Claims"].ToString())?["id"]?.GetValue<int>(); } catch (Exception) { }
	var ruta = ctx.Request.Path.Value!;
	if (idUsuario == null && !ruta.StartsWith("/login/") && !ruta.StartsWith("/menu/schema/"))
	{
		ctx.Response.StatusCode = 401;
		await ctx.Response.WriteAsJsonAsync(new { error = "Falta el header Claims con un id." });
		return;
	}
	ctx.Items["idUsuario"] = idUsuario;
	await turno.WaitAsync();
	try { await next(); } finally { turno.Release(); }
});

app.MapGet("/login/{usuario}/{password}", (string usuario, string password) =>
	Filas("usuarios")!.FirstOrDefault(f => Texto(f!["idExterno"]) == usuario && Texto(f!["password"]) == password) is { } u ? Valor(u) : Results.Text("null", "application/json"));

app.MapGet("/{tabla}/schema", (string tabla) => Encontrado(esquemas[tabla]));
app.MapGet("/{tabla}/{seccion}/schema", (string tabla, string seccion) => Encontrado(esquemas[tabla]?["secciones"]?[seccion]));

app.MapGet("/{tabla}/pageSize/{n:int}/page/{p:int}", (string tabla, int n, int p) =>
	Filas(tabla) is { } filas ? Results.Json(new { value = filas.Skip((p - 1) * n).Take(n), total = filas.Count }) : Results.NotFound());

app.MapGet("/{tabla}/filtro/{term}", (string tabla, string term) =>
	Lista(Filas(tabla)?.Where(f => f!.AsObject().Any(c => Texto(c.Value).Contains(term, StringComparison.OrdinalIgnoreCase)))));

app.MapGet("/{tabla}/{id}/full", (string tabla, string id) =>
{
	if (Fila(Filas(tabla), id) is not { } fila) return Results.NotFound();
	var completo = fila.AsObject().ToDictionary(c => c.Key, c => (object?)c.Value);
	foreach (var seccion in esquemas[tabla]?["secciones"]?.AsObject() ?? new JsonObject())
		completo[seccion.Key] = Filas($"{tabla}/{seccion.Key}")?.Where(i => Texto(i!["idPadre"]) == id) ?? [];
	return Valor(completo);
});

app.MapGet("/enums/{tabla}/{campo}", (string tabla, string campo) =>
	Encontrado(esquemas[tabla]?["campos"]?.AsArray().FirstOrDefault(c => Texto(c!["nombre"]) == campo)?["valores"]));

app.MapGet("/{campo}/selectList/{id?}", (string campo, string? id) =>
	Lista(Filas(campo)?.Where(f => id == null || f!.AsObject().Any(c => c.Key != "id" && c.Key.StartsWith("id") && Texto(c.Value) == id))
		.Select(f => new { id = f!["id"], texto = f["nombre"] })));

app.MapMethods("/do/{tabla}/{seccion?}", ["POST", "PUT", "DELETE"], async (string tabla, string? seccion, HttpRequest request) =>
{
	var envio = await JsonNode.ParseAsync(request.Body);
	var primitiva = Texto(envio?["header"]?["primitive"]);
	var sufijo = seccion == null ? "" : "_" + seccion.ToUpperInvariant();
	if (Filas(seccion == null ? tabla : $"{tabla}/{seccion}") is not { } filas || envio?["body"] is not JsonObject cuerpo) return Results.NotFound();
	if (primitiva == (seccion == null ? "DO_CREATE" : "DO_ADD" + sufijo))
	{
		cuerpo["id"] = filas.Select(f => f!["id"]!.GetValue<int>()).DefaultIfEmpty().Max() + 1;
		filas.Add(cuerpo.DeepClone());
		return Valor(cuerpo);
	}
	if (primitiva != "DO_UPDATE" + sufijo && primitiva != "DO_DELETE" + sufijo) return Results.BadRequest(new { error = $"Primitiva desconocida: {primitiva}" });
	if (Fila(filas, Texto(cuerpo["id"])) is not { } fila) return Results.NotFound();
	if (primitiva.StartsWith("DO_DELETE")) filas.Remove(fila);
	else foreach (var campo in cuerpo) fila[campo.Key] = campo.Value?.DeepClone();
	return Valor(fila);
});

app.MapPost("/keyValue/store", (JsonObject pedido) =>
{
	var clave = Guid.NewGuid().ToString("N");
	claves[clave] = Texto(pedido["value"]);
	return Valor(clave);
});
IResult Guardar(JsonObject pedido) => Valor(claves[Texto(pedido["key"])] = Texto(pedido["value"]));
app.MapPost("/keyValue/create", Guardar);
app.MapPut("/keyValue/update", (JsonObject pedido) => claves.ContainsKey(Texto(pedido["key"])) ? Guardar(pedido) : Results.NotFound());
app.MapGet("/keyValue/get/{key}", (string key) => claves.TryGetValue(key, out var valor) ? Valor(valor) : Results.NotFound());
app.MapDelete("/keyValue/delete/{key}", (string key) => claves.Remove(key, out var valor) ? Valor(valor) : Results.NotFound());

app.MapPost("/flow/outputs", (JsonObject flujo) =>
	Valor(flujo["nodos"]!.AsArray().Select(n => n!["id"]).Where(id => !flujo["conexiones"]!.AsArray().Any(c => Texto(c!["origen"]) == Texto(id)))));
app.MapPost("/flow/{idOperacion:int}", (int idOperacion, JsonObject flujo) => Valor(flujos[idOperacion] = flujo));
app.MapGet("/flow/{idOperacion:int}", (int idOperacion) => flujos.TryGetValue(idOperacion, out var flujo) ? Valor(flujo) : Results.NotFound());

app.MapGet("/tiposNodos/full", () => Valor(datos["tiposNodos"]));
app.MapGet("/tiposConexiones", () => Valor(datos["tiposConexiones"]));

app.MapGet("/menu/schema/{rolId:int}", (int rolId) =>
	Valor(datos["menu"]!.AsArray().Where(m => m!["roles"]!.AsArray().Any(r => r!.GetValue<int>() == rolId))));

app.MapPost("/acciones/{nombre}", (string nombre, HttpContext ctx) =>
{
	veces[nombre] = veces.GetValueOrDefault(nombre) + 1;
	return Valor(new { accion = nombre, veces = veces[nombre], idUsuario = ctx.Items["idUsuario"] });
});

app.Run();

JsonArray? Filas(string tabla) => tablas[tabla] as JsonArray;

static JsonNode? Fila(JsonArray? filas, string id) => filas?.FirstOrDefault(f => Texto(f!["id"]) == id);

static string Texto(JsonNode? nodo) => nodo is JsonValue valor && valor.TryGetValue(out string? texto) ? texto : nodo?.ToJsonString() ?? "";

static IResult Valor(object? valor) => Results.Json(new { value = valor });

static IResult Encontrado(JsonNode? nodo) => nodo == null ? Results.NotFound() : Valor(nodo);

static IResult Lista(IEnumerable<object?>? filas) => filas == null ? Results.NotFound() : Valor(filas.ToList());
