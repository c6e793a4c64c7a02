// Sustituto de la librería AppEngine del fabricante: lectura de appSettings del programa en ejecución.
namespace AppEngine.Settings
{
	public static class ConfigurationManager
	{
		// Valor de la clave, o el valor por defecto si no existe
		public static string GetConfiguration(string key, string default_value)
		{
			return System.Configuration.ConfigurationManager.AppSettings[key] ?? default_value;
		}

		public static bool GetBool(string key, bool default_value)
		{
			return bool.TryParse(GetConfiguration(key, null), out bool value) ? value : default_value;
		}

		public static int GetInt(string key, int default_value)
		{
			return int.TryParse(GetConfiguration(key, null), out int value) ? value : default_value;
		}
	}
}
