using System;

namespace GlosasDevolucionesService
{
	// Clave directiva de configuración
	public static class Configurations
	{
		// URL de obtención de Tokens
		public const string Urltoken = "TKN_url";
		// URL de consulta de glosas y devoluciones
		public const string Urlinfo = "INF_url";
		// Grant type para obtención de Token
		public const string Grantype = "TKN_grantype";
		// Usuario de conexión de Tokens
		public const string Username = "TKN_username";
		// Contraseña de conexión de Tokens
		public const string Password = "TKN_password";

		// Intentos de traer un nuevo Token cuando el actual expiró
		public const string TokenRetries = "TKN_retries";
		// Tiempo entre intentos para traer nuevo Token
		public const string TokenWaitTime = "TKN_retries_time";

		/// <summary>
		/// Converts a UTC time to the fixed zone "SA Pacific Standard Time"; the id must exist on
		/// the host or FindSystemTimeZoneById throws.
		/// </summary>
		public static DateTime getLocalDate(DateTime utcDate)
		{
			TimeZoneInfo tzInfo = TimeZoneInfo.FindSystemTimeZoneById("SA Pacific Standard Time");
			return TimeZoneInfo.ConvertTimeFromUtc(utcDate, tzInfo);
		}
	}
}
