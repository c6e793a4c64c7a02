/*
 * Caches one authorization value and refreshes it from a token endpoint with a form-encoded POST
 * of grant_type, client_id and client_secret. The static constructor runs once, on first use. It
 * reads the endpoint, grant type and encrypted credentials from configuration and decrypts the
 * credentials. GetToken returns the cached value while it is unexpired and not forced. Otherwise
 * it calls LoadJSON, stores the new value with its expiry and returns it; every failure is logged
 * and yields an empty string. The cache fields are static, so all callers share one token.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using AppEngine.Settings;
using AppEngine.Lib;
using System.Collections.Generic;

namespace GlosasDevolucionesService
{
	public static class TransfiriendoToken
	{
		/// <summary>
		/// Full header value, token type and access token joined by a space; empty until the first
		/// success.
		/// </summary>
		private static string token;
		/// <summary>
		/// Local time after which the cached token is refetched.
		/// </summary>
		private static DateTime expires;

		// Variables
		private const string MODULE_NAME = "GlosasDevolucionesService";

		// Propiedades
		private static string Urltoken { get; set; }
		private static string GrantType { get; set; }
		private static string Username { get; set; }
		private static string Password { get; set; }

		// Constructor
		static TransfiriendoToken()
		{
			// Valores iniciales
			token = string.Empty;
			// MinValue lies in the past, so the first GetToken call always fetches a token.
			expires = DateTime.MinValue;

			// Configurar conexión con el servicio de obtención de tokens
			Urltoken = ConfigurationManager.GetConfiguration(Configurations.Urltoken, string.Empty);
			GrantType = ConfigurationManager.GetConfiguration(Configurations.Grantype, string.Empty);
			Username = ConfigurationManager.GetConfiguration(Configurations.Username, string.Empty);
			Password = ConfigurationManager.GetConfiguration(Configurations.Password, string.Empty);

			// Desencriptar credenciales
			try
			{
				// Credentials are stored encrypted in configuration, as produced by the -e console
				// switch, and are decrypted only here, once.
				if (!string.IsNullOrEmpty(Username))
				{
					Username = Crypto.Decrypt(Username);
				}
			} catch (Exception) {
				// If Decrypt throws, the assignment is skipped, so Username keeps the raw
				// configured value and the event is logged as info.
				MainController.WriteLog("GlosasDevolucionesSrv::TransfiriendoToken [Constructor]", "Usuario en blanco", as_error: false);
			}

			try
			{
				if (!string.IsNullOrEmpty(Password))
				{
					// As with Username, a throwing Decrypt leaves Password holding the configured
					// value.
					Password = Crypto.Decrypt(Password);
				}
				else
				{
					MainController.WriteLog("GlosasDevolucionesSrv::TransfiriendoToken [Constructor]", "Contraseña en blanco", as_error: false);
				}
			}
			catch (Exception ex)
			{
				// The password is logged as asterisks of its length; the null checks give zero
				// asterisks if it is null.
				MainController.WriteLog("GlosasDevolucionesSrv::TransfiriendoToken [Constructor]", "Error al desencriptar contraseña de acceso", as_error: true, values: new Dictionary<string, string> {
					{ "error", ex.Message },
					{ "expression", new string('*', Password?.Length ?? 0) }
				});
			}
		}

		// Llamado a Servicio
		private static JObject LoadJSON()
		{
			string json;
			using (WebClient wc = new WebClient())
			{
				// The three pairs become the application/x-www-form-urlencoded body sent by
				// UploadValues.
				NameValueCollection pars = new NameValueCollection();
				pars.Add("grant_type", GrantType);
				pars.Add("client_id", Username);
				pars.Add("client_secret", Password);

				wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");

				try
				{
					// UploadValues posts by default and throws WebException on a non-success
					// status.
					byte[] response = wc.UploadValues(Urltoken, pars);
					json = Encoding.UTF8.GetString(response);
				}
				catch (WebException we)
				{
					// An error response with a JSON body is parsed like a success so the caller
					// can read its "error" field; no response or any other content type rethrows
					// the original WebException before the response is disposed.
					if (we.Response?.Headers["Content-Type"]?.Contains("application/json") != true)
						throw;

					using (HttpWebResponse errorResponse = (HttpWebResponse)we.Response)
					{
						using (var reader = new StreamReader(errorResponse.GetResponseStream()))
						{
							json = reader.ReadToEnd();
						}
					}
				}

				// Parse throws on a body that is not a JSON object; the general catch in GetToken
				// logs that case.
				return JObject.Parse(json);
			}
		}

		// Obtener Tokken
		public static string GetToken(bool force = false)
		{
			// Si el token actual no ha expirado, utilizar el mismo
			if (!force && DateTime.Now < expires && !string.IsNullOrEmpty(token))
			{
				// The cached value is reused only when not forced, still before its expiry and not
				// empty.
				return token;
			}

			JObject respuesta;

			try
			{
				MainController.WriteLog("GlosasDevolucionesSrv::GetToken", "Obteniendo nuevo Token", as_error: false);

				respuesta = LoadJSON();

				// The indexer returns null for an absent key, so only a response that contains an
				// "error" field takes this branch, even if other fields are present.
				if (respuesta["error"] != null)
				{
					MainController.WriteLog("GlosasDevolucionesSrv::GetToken", "Error al obtener token de autenticación", as_error: true, values: new Dictionary<string, string> {
						{ "error", (string)respuesta["error"] },
						{ "description", (string)respuesta["error_description"] },
						{ "granttype", GrantType },
						{ "username", Username },
						{ "password", new string('*', Password.Length) }
					});
					return string.Empty;
				}

				if (respuesta["access_token"] != null)
				{
					// For token_type "Bearer" and access_token "abc", the stored value is "Bearer
					// abc", which LoadJSON in TransfiriendoInfo sends as the whole Authorization
					// header.
					token = string.Join(" ", respuesta["token_type"], respuesta["access_token"]);
					// Expiry is set 120 s early so that a token is refreshed before the server
					// rejects it: expires_in 3600 gives 3480 s of reuse, and expires_in under 120
					// puts the expiry in the past, so the next call fetches again.
					expires = DateTime.Now.AddSeconds((int)respuesta["expires_in"] - 120);
					MainController.WriteLog("GlosasDevolucionesSrv::GetToken", "Token generado con éxito", as_error: false);

					return token;
				}

				// A JSON body with neither "error" nor "access_token" is logged whole and treated
				// as a failure.
				MainController.WriteLog("GlosasDevolucionesSrv::GetToken", "Respuesta inesperada del tokenizador", as_error: true, values: new Dictionary<string, string> {
						{ "granttype", GrantType },
						{ "username", Username },
						{ "password", "*******" },
						{ "response", respuesta.ToString() }
					});
				return string.Empty;
			}
			catch (WebException ex)
			{
				// Reached when the request fails with no JSON body, since LoadJSON rethrows those
				// WebExceptions; with no response there is no code, and the response is closed here.
				MainController.WriteLog("GlosasDevolucionesSrv::GetToken", "Error al obtener token de autenticación", as_error: true, values: new Dictionary<string, string> {
						{ "error", ex.Message },
						{ "code", ((HttpWebResponse)ex.Response)?.StatusCode.ToString() },
						{ "description", ((HttpWebResponse)ex.Response)?.StatusDescription },
						{ "granttype", GrantType },
						{ "username", Username },
						{ "password", "*******" }
					});
				ex.Response?.Close();
			}
			catch (Exception ex)
			{
				// Any other exception, such as a parse error or a missing or non-numeric
				// expires_in, is logged and also ends with an empty result.
				MainController.WriteLog("GlosasDevolucionesSrv::GetToken", "Error al obtener token de autenticación", as_error: true, values: new Dictionary<string, string> {
						{ "error", ex.Message },
						{ "granttype", GrantType },
						{ "username", Username },
						{ "password", "*******" }
					});
			}

			// Reached only after one of the two catch blocks; callers treat the empty string as a
			// failed fetch.
			return string.Empty;
		}
	}
}
