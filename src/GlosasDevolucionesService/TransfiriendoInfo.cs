/*
 * Sends one authenticated POST request to a configured URL and returns the response parsed as a
 * JSON object. LoadJSON first asks TransfiriendoToken for an authorization value. If none is
 * available, it waits and calls itself again, up to the configured retry count, and checks the
 * owning Service's KeepRunning flag each second so that a stop ends the wait. GetRequestStr
 * serializes the request body from a fixed anonymous object, and the elapsed time of each request
 * is appended to times.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Collections.Generic;
using AppEngine.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Threading;

namespace GlosasDevolucionesService
{
	// Clase para construir un objeto info
	public class TransfiriendoInfo
	{
		/// <summary>
		/// Owning service, read only for its KeepRunning flag during token retry waits.
		/// </summary>
		private Service instance;
		/// <summary>
		/// Extra token attempts after the first one; with the default of 0, a failed token makes
		/// LoadJSON return null at once.
		/// </summary>
		private int token_retries;
		/// <summary>
		/// Seconds to wait before each token retry, counted one second at a time.
		/// </summary>
		private int token_try_time;
		private List<long> times;

		// Constructor
		public TransfiriendoInfo(Service current_service)
		{
			// Valores iniciales
			Initialize();
			instance = current_service;
		}

		// Valores iniciales
		private void Initialize()
		{
			token_retries = ConfigurationManager.GetInt(Configurations.TokenRetries, 0);
			token_try_time = ConfigurationManager.GetInt(Configurations.TokenWaitTime, 60);

			times = new List<long>();
		}

		// Llamado a Servicio
		internal JObject LoadJSON(string url, int try_load = 0)
		{
			// Revisar si el token aún es válido.
			//  Pasar true para forzar nuevo token
			string token = TransfiriendoToken.GetToken(try_load > 0);

			// An empty value means GetToken failed for any reason; GetToken has already logged the
			// details.
			if (string.IsNullOrEmpty(token))
			{
				MainController.WriteLog($"GlosasDevolucionesSrv::LoadJSON", $"No fue posible obtener un token de autenticación válido (Intento: {try_load})", as_error: true);
				// With token_retries 2 and token_try_time 60, attempts 0, 1 and 2 are made with a
				// 60 s wait before each retry, and attempt 2 returns null if it also fails; every
				// retry passes try_load > 0, so GetToken skips its cache.
				if (try_load < token_retries)
				{
					for (int i = 0; i < token_try_time; i++)
					{
						// One-second steps let OnStop or OnShutdown, which clear KeepRunning, end
						// the wait within about a second instead of the full token_try_time.
						System.Threading.Thread.Sleep(1000);
						// Revisar si hay orden de cierre
						if (!instance.KeepRunning)
						{
							return null;
						}
					}
					// Recursion depth is bounded by token_retries, since try_load grows by one per
					// call.
					return LoadJSON(url, try_load + 1);
				}
				return null;
			}

			Stopwatch sw = new Stopwatch();

			// The using block disposes the client after the parsed result is returned or an
			// exception leaves.
			using (WebClient wc = new WebClient())
			{
				// The token already begins with its token_type ("Bearer <access_token>"), so it is
				// the header's whole value.
				wc.Headers.Add("Authorization", token);
				wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
				// UTF8 applies both to encoding the uploaded body and to decoding the response
				// string.
				wc.Encoding = Encoding.UTF8;

				if (MainController.DebugMode)
				{
					// The token appears in the log only as asterisks of the same length.
					MainController.WriteLog("GlosasDevolucionesSrv::LoadJSON()", $"Lanzando petición Transfiriendo: {url}", as_error: false, new Dictionary<string, string> {
							{ "Token", new string('*', token.Length) }
					});
				}

				string json;
				try
				{
					sw.Start();
					// UploadString with an explicit POST sends the JSON body and returns the
					// response text; a non-success status raises WebException.
					json = wc.UploadString(url, "POST", GetRequestStr());
					sw.Stop();
					MainController.WriteLog("GlosasDevolucionesSrv::LoadJSON()", $"Petición finalizada: {url}", as_error: false);
				}
				catch (WebException ex)
				{
					MainController.WriteLog("GlosasDevolucionesSrv::LoadJSON()", $"Error al obtener información: {url}", as_error: true, new Dictionary<string, string> {
						{ "Error", ex.Message },
					});
					sw.Stop();

					// As with the token call, a JSON error body is returned as data and any other
					// error, with or without a response, rethrows.
					using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
					{
						if (errorResponse?.Headers["Content-Type"]?.Contains("application/json") != true)
							throw;

						using (var reader = new StreamReader(errorResponse.GetResponseStream()))
						{
							json = reader.ReadToEnd();
						}
					}
				}
				finally
				{
					// The finally block records the elapsed milliseconds even when the catch
					// rethrows; in that case the stopwatch was already stopped in the catch.
					times.Add(sw.ElapsedMilliseconds);
				}

				// Parse throws on a body that is not a JSON object, such as an array; that
				// exception, like a rethrown WebException, reaches the catch in
				// Call_Transfiriendo.
				return JObject.Parse(json);

			}
		}

		// Preparar petición REST
		private string GetRequestStr()
		{
			// Anonymous object property names become the JSON keys, so renaming a property changes
			// the field sent in the request.
			var data = new
			{
				//Encabezado
				prestador = new
				{
					tipo_identificacion = "nit",
					numero_identificacion = "123456789",
					razon_social = "Prestador A"
				},
				referencia = new
				{
					tipo = "factura",
					numero = "SETT1"
				},
				documento = new[]
				{
					new
					{
						numero_factura = "consecutivo1",
						detalle = new []
						{
							new
							{
								tipo = "Glosa",
								codigo = "G01",
								detalle = "Factura con inconsistencias en los datos del paciente.",
								valor_factura = 1000,
								fecha = "2025-01-15 08:10:00",
								descripcion_issue = "Paciente no encontrado en la base de datos.",
								referencia_origen = "Consulta",
								referencia_tipo = "Consulta dolor de cabeza",
								referencia_id = "pepitoperez123"
							}
						},
						observaciones = "observacion a nivel de detalle"
					},
					new
					{
						numero_factura = "consecutivo2",
						detalle = new []
						{
							new
							{
								tipo = "Glosa",
								codigo = "G01",
								detalle = "Factura con inconsistencias en los datos del paciente.",
								valor_factura = 1000,
								fecha = "2025-01-15 08:10:00",
								descripcion_issue = "Paciente no encontrado en la base de datos.",
								referencia_origen = "Consulta",
								referencia_tipo = "Consulta dolor de cabeza",
								referencia_id = "pepitoperez123"
							},
							new
							{
								tipo = "Glosa",
								codigo = "G01",
								detalle = "Factura con inconsistencias en los datos del paciente.",
								valor_factura = 1000,
								fecha = "2025-01-15 08:10:00",
								descripcion_issue = "Paciente no encontrado en la base de datos.",
								referencia_origen = "Consulta",
								referencia_tipo = "Consulta dolor de cabeza",
								referencia_id = "pepitoperez123"
							}
						},
						observaciones = "observacion a nivel de detalle2"
					}
				},
				observaciones = "observaciones a nivel de documento",
				mail = new[]
				{
					new{
						tipo = "email",
						correo = "prueba@correo.example",
						nombre = ""
					}
				}
			};

			// Indented formatting only adds whitespace to the body; the field values are
			// unchanged.
			return JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
		}

	}
}
