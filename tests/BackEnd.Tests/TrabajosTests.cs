/*
 * Drives the back end end to end through the in-memory client, which reaches the KrakenD stub. The
 * tests cover login and sessions, menus, schemas, paging, filters, items, enums, select lists, row
 * and section edits, key-value storage, flows, node types, actions and Swagger. Every test in the
 * class shares one Entorno through the fixture, so rows, keys, flows and action counters added in
 * the stub outlive the test that made them. Each login voids the user's earlier token, so tests
 * log in for themselves instead of sharing a token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using Xunit;

namespace BackEnd.Tests;

// Un test por cada trabajo de JOBS.md, a traves del back end y del stand-in de KrakenD.
public class TrabajosTests(Entorno entorno) : IClassFixture<Entorno>
{
	static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put;

	/// <summary>
	/// Returns the status and the raw body together so tests can assert both in one tuple; the
	/// Bearer header and the JSON body are added only when given.
	/// </summary>
	async Task<(HttpStatusCode estado, string texto)> Llamar(HttpMethod metodo, string ruta, string? token = null, object? cuerpo = null)
	{
		var pedido = new HttpRequestMessage(metodo, ruta);
		if (token != null) pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
		if (cuerpo != null) pedido.Content = JsonContent.Create(cuerpo);
		var respuesta = await entorno.Cliente.SendAsync(pedido);
		return (respuesta.StatusCode, await respuesta.Content.ReadAsStringAsync());
	}

	/// <summary>
	/// Prefixes api/Abm/, requires 200 and returns just the value payload.
	/// </summary>
	async Task<JsonNode> Abm(HttpMethod metodo, string ruta, string token, object? cuerpo = null)
	{
		var (estado, texto) = await Llamar(metodo, "api/Abm/" + ruta, token, cuerpo);
		Assert.Equal(HttpStatusCode.OK, estado);
		return JsonNode.Parse(texto)!["value"]!;
	}

	async Task<string> Login(string usuario = "admin", string password = "admin123")
	{
		var (estado, texto) = await Llamar(Post, "api/Account/Login", cuerpo: new { usuario, password });
		Assert.Equal(HttpStatusCode.OK, estado);
		return JsonNode.Parse(texto)!["token"]!.GetValue<string>();
	}

	// Puertos locales de las conexiones TCP abiertas hacia el stand-in de KrakenD
	List<int> ConexionesAKrakenD() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
		.Where(c => c.RemoteEndPoint.Port == entorno.PuertoKrakenD).Select(c => c.LocalEndPoint.Port).ToList();

	/// <summary>
	/// Reads one property of each element as text: JSON strings come back unquoted and numbers as
	/// digits, so ids compare as "1".
	/// </summary>
	static IEnumerable<string> Textos(JsonNode lista, string campo) => lista.AsArray().Select(n => n![campo]!.ToString());

	[Fact]
	public async Task Login_da_un_token_y_rechaza_la_clave_equivocada()
	{
		var (estado, texto) = await Llamar(Post, "api/Account/Login", cuerpo: new { usuario = "admin", password = "admin123" });
		Assert.Equal(HttpStatusCode.OK, estado);
		var respuesta = JsonNode.Parse(texto)!;
		Assert.NotEmpty(respuesta["token"]!.GetValue<string>());
		// The token must last more than 47 hours, and a wrong password gives 400 with the plain
		// message.
		Assert.True(respuesta["validTo"]!.GetValue<DateTime>() > DateTime.UtcNow.AddHours(47));
		Assert.Equal((HttpStatusCode.BadRequest, "Error de login"), await Llamar(Post, "api/Account/Login", cuerpo: new { usuario = "admin", password = "otra" }));
	}

	[Fact]
	public async Task ReLogin_da_un_token_valido_e_invalida_el_anterior()
	{
		var token = await Login();
		await Task.Delay(1100);
		var (estado, texto) = await Llamar(Post, "api/Account/ReLogin", token);
		Assert.Equal(HttpStatusCode.OK, estado);
		var nuevo = JsonNode.Parse(texto)!["token"]!.GetValue<string>();
		await Abm(Get, "getNodeTypes", nuevo);
		// The renewed token works and can itself be renewed, while the token it replaced is
		// refused.
		Assert.Equal(HttpStatusCode.OK, (await Llamar(Post, "api/Account/ReLogin", nuevo)).estado);
		Assert.Equal((HttpStatusCode.Unauthorized, "Sesión invalidada."), await Llamar(Get, "api/Abm/getNodeTypes", token));
	}

	[Fact]
	public async Task Una_sesion_por_usuario()
	{
		Assert.Equal((HttpStatusCode.Unauthorized, "Token JWT no encontrado."), await Llamar(Get, "api/Abm/getNodeTypes"));
		var primero = await Login();
		var segundo = await Login();
		// Logging in again voids the first token; only the latest one is accepted.
		Assert.Equal((HttpStatusCode.Unauthorized, "Sesión invalidada."), await Llamar(Get, "api/Abm/getNodeTypes", primero));
		await Abm(Get, "getNodeTypes", segundo);
	}

	[Fact]
	public async Task Menu_por_rol_y_sin_token_el_del_rol_1()
	{
		var (_, rol2) = await Llamar(Get, "api/FeatureAccess/menu", await Login("operador", "operador123"));
		Assert.Equal(["Clientes"], Textos(JsonNode.Parse(rol2)!["value"]!, "nombre"));
		var (_, sinToken) = await Llamar(Get, "api/FeatureAccess/menu");
		// Without a token the menu is the role-1 one, with all three entries.
		Assert.Equal(["Clientes", "Zonas", "Usuarios"], Textos(JsonNode.Parse(sinToken)!["value"]!, "nombre"));
	}

	[Fact]
	public async Task Esquemas_de_tabla_y_de_seccion()
	{
		var token = await Login();
		// Clientes and clientes both resolve, which the stub's case-insensitive JSON options
		// allow.
		Assert.Equal(["id", "nombre", "estado", "idZona"], Textos((await Abm(Get, "Clientes/schema", token))["campos"]!, "nombre"));
		Assert.Equal(["id", "nombre", "telefono"], Textos((await Abm(Get, "clientes/contactos/schema", token))["campos"]!, "nombre"));
	}

	[Fact]
	public async Task Una_pagina_de_filas()
	{
		// Ids 1 and 2 out of 3 rows are the first two rows: page 1 at size 2 in the stub's Skip((p
		// - 1) * n).Take(n), which skips 0 and takes 2.
		var (_, pagina) = await Llamar(Get, "api/Abm/clientes/1/2", await Login());
		Assert.Equal(["1", "2"], Textos(JsonNode.Parse(pagina)!["value"]!, "id"));
		Assert.Equal(3, JsonNode.Parse(pagina)!["total"]!.GetValue<int>());
	}

	[Fact]
	public async Task Filtro_sin_distinguir_mayusculas()
	{
		// The stub tests every field's text with an ignore-case Contains, so SUR matches only
		// client 2.
		Assert.Equal(["2"], Textos(await Abm(Get, "filter/clientes/SUR", await Login()), "id"));
	}

	[Fact]
	public async Task Item_con_sus_secciones_y_sin_id_uno_nuevo()
	{
		var token = await Login();
		Assert.Equal(["Juan Díaz"], Textos((await Abm(Get, "getItem/clientes/1", token))["contactos"]!, "nombre"));
		// Without an id the answer is a blank item holding only id 0.
		Assert.Equal((HttpStatusCode.OK, """{"value":{"id":0}}"""), await Llamar(Get, "api/Abm/getItem/clientes", token));
	}

	[Fact]
	public async Task Enums_del_campo_y_de_otra_tabla()
	{
		var token = await Login();
		Assert.Equal(["activo", "inactivo"], (await Abm(Get, "getEnum/clientes/estado", token)).AsArray().Select(v => v!.ToString()));
		// The zonas path naming clientes*estado must give the same values as clientes/estado.
		Assert.Equal(["activo", "inactivo"], (await Abm(Get, "getEnum/zonas/clientes*estado", token)).AsArray().Select(v => v!.ToString()));
	}

	[Fact]
	public async Task Listas_de_seleccion()
	{
		var token = await Login();
		Assert.Equal(["Norte", "Sur"], Textos(await Abm(Get, "selectList/zonas", token), "texto"));
		// The stub keeps rows where a field other than id that starts with id equals the value, so
		// clients with idZona 1 remain: ids 1 and 3.
		Assert.Equal(["1", "3"], Textos(await Abm(Get, "selectList/clientes/1", token), "id"));
	}

	[Fact]
	public async Task Alta_cambio_y_baja_de_filas()
	{
		var token = await Login();
		// The row travels as a JSON string in body; the stub gives it one past the highest id, and
		// the update changes only the fields sent.
		var id = (await Abm(Post, "clientes", token, new { body = """{"nombre":"Nuevo","estado":"activo","idZona":2}""" }))["id"];
		Assert.Equal("Cambiado", (await Abm(Put, "clientes", token, new { body = $$"""{"id":{{id}},"nombre":"Cambiado"}""" }))["nombre"]!.ToString());
		Assert.Equal("Cambiado", (await Abm(Get, $"getItem/clientes/{id}", token))["nombre"]!.ToString());
		await Abm(Post, "delete/clientes", token, new { body = $$"""{"id":{{id}}}""" });
		Assert.Equal(HttpStatusCode.NotFound, (await Llamar(Get, $"api/Abm/getItem/clientes/{id}", token)).estado);
	}

	[Fact]
	public async Task Alta_cambio_y_baja_de_items_de_seccion()
	{
		var token = await Login();
		var id = (await Abm(Post, "clientes/contactos", token, new { body = """{"idPadre":2,"nombre":"Nuevo"}""" }))["id"];
		await Abm(Put, "clientes/contactos", token, new { body = $$"""{"id":{{id}},"nombre":"Cambiado"}""" });
		// The stub appends new items, so the added contact follows client 2's seeded one.
		Assert.Equal(["Marta Gil", "Cambiado"], Textos((await Abm(Get, "getItem/clientes/2", token))["contactos"]!, "nombre"));
		await Abm(Post, "delete/clientes/contactos", token, new { body = $$"""{"id":{{id}}}""" });
		Assert.Equal(["Marta Gil"], Textos((await Abm(Get, "getItem/clientes/2", token))["contactos"]!, "nombre"));
	}

	[Fact]
	public async Task Almacen_clave_valor()
	{
		var token = await Login();
		// A store without a key returns a new key; color then goes through create, update and
		// delete, after which getting it gives 404.
		var clave = (await Abm(Post, "keyValue", token, new { body = "uno" })).ToString();
		Assert.Equal("uno", (await Abm(Get, $"keyValue/{clave}", token)).ToString());
		await Abm(Post, "keyValue/color", token, new { body = "rojo" });
		await Abm(Put, "keyValue/color", token, new { body = "azul" });
		Assert.Equal("azul", (await Abm(Get, "keyValue/color", token)).ToString());
		await Abm(HttpMethod.Delete, "keyValue/color", token);
		Assert.Equal(HttpStatusCode.NotFound, (await Llamar(Get, "api/Abm/keyValue/color", token)).estado);
	}

	[Fact]
	public async Task Flujos_y_sus_salidas()
	{
		var token = await Login();
		// Outputs are nodes never used as an origin: 1 feeds 2 and 3, leaving 2 and 3.
		var flujo = """{"nodos":[{"id":1},{"id":2},{"id":3}],"conexiones":[{"origen":1,"destino":2},{"origen":1,"destino":3}]}""";
		await Abm(Post, "flow/7", token, new { body = flujo });
		Assert.Equal(["1", "2", "3"], Textos((await Abm(Get, "flow/7", token))["nodos"]!, "id"));
		Assert.Equal(["2", "3"], (await Abm(Post, "flow/outputs", token, new { body = flujo })).AsArray().Select(v => v!.ToString()));
	}

	[Fact]
	public async Task Tipos_de_nodos_y_de_conexiones()
	{
		var token = await Login();
		Assert.Equal(["Inicio", "Tarea", "Fin"], Textos(await Abm(Get, "getNodeTypes", token), "nombre"));
		Assert.Equal(["Secuencia", "Condición"], Textos(await Abm(Get, "getConectionTypes", token), "nombre"));
		// More than one new local port to the stub after five calls means a connection per request
		// instead of reuse.
		var antes = ConexionesAKrakenD();
		for (var i = 0; i < 5; i++) await Abm(Get, "getNodeTypes", token);
		Assert.True(ConexionesAKrakenD().Except(antes).Count() <= 1, "cada pedido a KrakenD abre una conexion nueva");
	}

	[Fact]
	public async Task CallAction_con_el_usuario_y_el_estado_de_la_respuesta()
	{
		var token = await Login("operador", "operador123");
		// The stub counts calls per action name for the fixture's whole life, so the second call
		// reads 2 only while no other test calls acciones/avisar; it also echoes the id it read
		// from the Claims header, 2 for operador.
		await Abm(Post, "callAction", token, new { action = "acciones/avisar" });
		var respuesta = await Abm(Post, "callAction", token, new { action = "acciones/avisar" });
		Assert.Equal((2, 2), (respuesta["veces"]!.GetValue<int>(), respuesta["idUsuario"]!.GetValue<int>()));
		// An action path the stub does not map comes back as 404.
		Assert.Equal(HttpStatusCode.NotFound, (await Llamar(Post, "api/Abm/callAction", token, new { action = "no/existe" })).estado);
	}

	[Fact]
	public async Task Swagger_lista_las_rutas()
	{
		// Swagger is served without a token.
		var (estado, documento) = await Llamar(Get, "swagger/v1/swagger.json");
		Assert.Equal(HttpStatusCode.OK, estado);
		Assert.Contains("/api/Account/Login", documento);
		Assert.Contains("/api/Abm/{tabla}/{section}/schema", documento);
		Assert.Contains("/api/FeatureAccess/menu", documento);
		Assert.Equal(HttpStatusCode.OK, (await Llamar(Get, "swagger/index.html")).estado);
	}
}
