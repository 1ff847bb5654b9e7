/*
 * Starts the KrakenD stub as a separate dotnet process and the back end in memory, then gives
 * tests an HttpClient for the back end and the stub's port; Dispose stops both.
 */
using System.Diagnostics;
using DraleTo;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;

namespace BackEnd.Tests;

// Arranca el stand-in de KrakenD (stubs/KrakenD) en un puerto libre de loopback y el back end
// sobre su propio Startup, con KrakenD:Host apuntando al stand-in.
public sealed class Entorno : IDisposable
{
	readonly Process krakenD;
	readonly WebApplicationFactory<Program> fabrica;
	public HttpClient Cliente { get; }
	public int PuertoKrakenD { get; }

	public Entorno()
	{
		// Climbs up from the test output folder until it reaches a directory that holds stubs.
		var raiz = AppContext.BaseDirectory;
		while (!Directory.Exists(Path.Combine(raiz, "stubs"))) raiz = Path.GetDirectoryName(raiz)!;
		// Port 0 lets the OS choose a free port; --no-build needs the stub built beforehand.
		krakenD = Process.Start(new ProcessStartInfo("dotnet", ["run", "--no-build", "--project", Path.Combine(raiz, "stubs", "KrakenD"), "--", "--urls", "http://127.0.0.1:0"]) { RedirectStandardOutput = true })!;
		var direccion = new TaskCompletionSource<string>();
		krakenD.OutputDataReceived += (_, e) =>
		{
			// The real address is read from the stub's "Now listening on:" log line, from "http"
			// onward.
			if (e.Data?.Contains("Now listening on: ") == true) direccion.TrySetResult(e.Data[e.Data.IndexOf("http")..]);
		};
		krakenD.BeginOutputReadLine();
		// Blocks for up to a minute waiting for that line; a timeout surfaces here as an
		// exception.
		var host = direccion.Task.WaitAsync(TimeSpan.FromMinutes(1)).Result + "/";
		PuertoKrakenD = new Uri(host).Port;
		fabrica = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.ConfigureAppConfiguration((_, c) =>
			c.AddInMemoryCollection(new Dictionary<string, string?> { ["KrakenD:Host"] = host })));
		Cliente = fabrica.CreateClient();
	}

	public void Dispose()
	{
		fabrica.Dispose();
		// Kills the whole process tree, since dotnet run launches the stub as a child process.
		krakenD.Kill(true);
	}
}
