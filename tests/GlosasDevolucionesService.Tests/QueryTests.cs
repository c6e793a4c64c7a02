/*
 * Each test runs the exe as a service under mono-service, against the local Python stub or a
 * server that cannot give tokens. It then polls the copy's log until the expected failure text or
 * pass count appears, or times out after 30 s.
 */
using System.Collections.Generic;
using Xunit;

namespace GlosasDevolucionesService.Tests
{
	// Caminos de la consulta a Transfiriendo, con el servicio bajo mono-service (una pasada por segundo)
	public class QueryTests
	{
		/// <summary>
		/// The caller owns the returned Exe and must dispose it. Settings are applied after
		/// StartStub, so they can override the TKN_url and INF_url it wrote.
		/// </summary>
		private static Exe StartService(string secret, int expires_in, Dictionary<string, string> settings)
		{
			var exe = new Exe();
			exe.StartStub("glosas-cliente", secret, expires_in);
			exe.Configure(settings);
			exe.Start("mono-service", "--debug -l:service.lock GlosasDevolucionesService.exe");
			return exe;
		}

		[Fact]
		public void RefusedSecretIsLoggedAndRetried()
		{
			using (var exe = StartService("otro-secreto", 3600, new Dictionary<string, string> { { "TKN_retries", "1" }, { "TKN_retries_time", "1" } }))
			{
				// With TKN_retries and TKN_retries_time set to 1, the second token attempt, tagged
				// (Intento: 1), appears soon. The stub refuses this secret with invalid_client, so
				// no query may run.
				Exe.WaitFor(() => exe.Log.Contains("(Intento: 1)"), 30, "segundo intento");
				Assert.Contains("invalid_client", exe.Log);
				Assert.DoesNotContain("Call_Transfiriendo()", exe.Log);
			}
		}

		// Un servidor web que no da tokens responde a TKN_url con un error en HTML
		[Fact]
		public void TokenErrorWithoutJsonIsLoggedAndRetried()
		{
			using (var exe = new Exe())
			{
				int port = Exe.FreePort();
				// A request that http.server does not handle gets an HTML error page instead of
				// JSON, and the log must name the status as NotImplemented.
				exe.Start("python3", $"-m http.server {port} --bind 127.0.0.1");
				exe.Configure(new Dictionary<string, string> { { "TKN_url", $"http://127.0.0.1:{port}/token" }, { "TKN_retries", "1" }, { "TKN_retries_time", "1" } });
				exe.Start("mono-service", "--debug -l:service.lock GlosasDevolucionesService.exe");
				Exe.WaitFor(() => exe.Log.Contains("NotImplemented") && exe.Log.Contains("(Intento: 1)"), 30, "segundo intento");
				// A token failure must not reach the query step.
				Assert.DoesNotContain("Error en consulta", exe.Log);
			}
		}

		[Fact]
		public void FailedRequestIsLoggedAndLoopGoesOn()
		{
			// The port comes from FreePort, but nothing listens on it, so every query is refused.
			// Two failed passes show that the loop keeps going after an error.
			using (var exe = StartService("glosas-secreto", 3600, new Dictionary<string, string> { { "INF_url", $"http://127.0.0.1:{Exe.FreePort()}/glosas" } }))
			{
				Exe.WaitFor(() => Exe.Count(exe.Log, "Error en consulta") >= 2, 30, "dos pasadas fallidas");
				Assert.Contains("Error al obtener información", exe.Log);
				Assert.Contains("Error en consulta: Error: ConnectFailure (Connection refused)", exe.Log);
			}
		}

		// El token se reutiliza entre pasadas hasta 120 s antes de expirar
		[Theory]
		[InlineData(3600, 1)]
		[InlineData(120, 3)]
		public void TokenIsReusedUntilNearExpiry(int expires_in, int token_requests)
		{
			using (var exe = StartService("glosas-secreto", expires_in, new Dictionary<string, string>()))
			{
				Exe.WaitFor(() => Exe.Count(exe.Log, "Call_Transfiriendo()") >= 3, 30, "tres respuestas");
				// At 3600 s one token serves all three passes. At 120 s the token is already
				// inside the 120 s margin when it arrives, so each pass requests a new one: three
				// passes give 3 requests.
				Assert.Equal(token_requests, Exe.Count(exe.Log, "Obteniendo nuevo Token"));
			}
		}
	}
}
