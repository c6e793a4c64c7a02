// Sustituto de la librería AppEngine del fabricante: registro en el archivo LogPath y eventos de error.
using System;
using System.IO;
using System.Text;

namespace AppEngine.Lib
{
	public static class Log
	{
		public enum RegisterEventType { Info, Error }

		public static string AppName { get; set; }
		public static string LogPath { get; set; }

		private static readonly object file_lock = new object();

		// Evento del sistema; aquí queda en el log y en la salida de errores
		public static void RegisterEvent(string message, RegisterEventType type)
		{
			GetLog(AppName, message, type).WriteLog(true);
		}

		public static LogBuilder GetLog(string source, string message, RegisterEventType type)
		{
			return new LogBuilder(source, message, type);
		}

		public class LogBuilder
		{
			private readonly StringBuilder entry = new StringBuilder();

			internal LogBuilder(string source, string message, RegisterEventType type)
			{
				entry.AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{type}] {source}: {message}");
			}

			public void AddInfo(string key, string value)
			{
				entry.AppendLine($"\t{key}: {value}");
			}

			// Con register_event la entrada se registra además como evento
			public void WriteLog(bool register_event)
			{
				lock (file_lock)
				{
					File.AppendAllText(LogPath, entry.ToString());
				}
				if (register_event)
					Console.Error.Write(entry);
			}
		}
	}
}
