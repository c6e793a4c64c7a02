using System;
using System.Collections.Generic;
using System.Text;
using System.ServiceProcess;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using AppEngine.Settings;
using AppEngine.Lib;

namespace GlosasDevolucionesService
{
	// Clase principal
	internal static class MainController
	{
		public const string MODULE_NAME = "GlosasDevolucionesService";
		public static bool IsConsole { get; private set; }
		public static bool DebugMode { get; private set; }
		public static bool VerboseRunning { get; private set; }

		static MainController()
		{
			IsConsole = false;
			DebugMode = false;
		}

		// Punto de entrada principal para la aplicación.
		[STAThread]
		public static void Main(string[] args)
		{
			// Configurar cualtura global
			CultureInfo culture = new CultureInfo("en-US");
			// Thread default cultures apply to threads created afterwards, so this runs before the
			// worker thread starts.
			CultureInfo.DefaultThreadCurrentCulture = culture;
			CultureInfo.DefaultThreadCurrentUICulture = culture;

			// Configuration values are read first and command-line switches override them, since
			// -d is applied later.
			DebugMode = ConfigurationManager.GetBool("IsDebug", false);
			VerboseRunning = ConfigurationManager.GetBool("RunningEvents", true);
			Log.AppName = MODULE_NAME;

			setLogPath();

			// Revisar parámetros
			for (int i = 0; i < args.Length; i++)
			{
				String arg = args[i];
				// Only arguments beginning with '-' or '/' are switches; others are ignored. A '/'
				// argument is matched as its '-' form, so "/c" works as "-c".
				switch (arg[0])
				{
					// Revisar Modificadores
					case '-':
					case '/':
						switch ("-" + arg.Substring(1).ToLower())
						{
							// Ejecución por consola
							case "-c":
								IsConsole = true;
								break;

							case "-d":
								DebugMode = true;
								break;

							// Mostrar ayuda
							case "-?":
								// -? and -e end the process at once without starting the service.
								ShowHelp();
								return;

							// Encriptar expresión
							case "-e":
								// -e needs its value as the next argument; without it the help is shown.
								if (i + 1 < args.Length)
									Console.WriteLine(EncryptString(args[i + 1]));
								else
									ShowHelp();
								return;
						}
						break;
				}
			}

			// Ejecutar Servicio
			Service s = new Service();

			// Si hay un modificador de consola se arranca su método de ejecución manual
			if (IsConsole)
			{
				try
				{
					s.StartExecution();

				}
				catch (Exception ex)
				{
					Log.RegisterEvent("Error crítico en servicio: " + BuildExceptionMessage(ex), Log.RegisterEventType.Error);
				}
			}
			// De lo contrario se arranca el método estándar de los servicios Windows
			else
			{
				try
				{
					// ServiceBase.Run blocks until the service stops and is meant for launches by
					// the service control manager.
					ServiceBase.Run(s);
				}
				catch (Exception ex)
				{
					Log.RegisterEvent("Error crítico en servicio: " + BuildExceptionMessage(ex), Log.RegisterEventType.Error);
				}
			}
		}

		// Método para construir nombre de archivo de log
		private static void setLogPath()
		{
			// Logs go to a Logs folder beside the executable and not to the working directory,
			// which for a service is usually the system folder.
			string currentDir = new System.IO.FileInfo(System.Reflection.Assembly.GetEntryAssembly().Location).DirectoryName;
			string log_path = currentDir + @"\Logs\";

			if (!Directory.Exists(log_path))
			{
				// A failure to create the folder is ignored and the log path is set anyway.
				try
				{
					Directory.CreateDirectory(log_path);
				}
				catch
				{
				}
			}

			// The file name holds the start date, for example Log20250115.log, and is fixed once
			// at startup.
			Log.LogPath = log_path + $"Log{DateTime.Now.ToString("yyyyMMdd")}.log";
			Log.LogPath = Log.LogPath.Replace(@"\\", @"\"); // Se hace este reemplazo porque AppEngine está pegando directorios con doble slash
		}

		// Método para escribir mensajes en el log
		public static void WriteLog(string component, string message, bool as_error = false, Dictionary<string, string> values = null)
		{
			Log.RegisterEventType eventType = as_error ? Log.RegisterEventType.Error : Log.RegisterEventType.Info;
			Log.LogBuilder log = Log.GetLog($"Service {MODULE_NAME}::{component}", message, eventType);

			// Console echo is only written when running with -c; the log file always gets the
			// entry.
			if (IsConsole)
			{
				Console.WriteLine($"| {DateTime.Now.ToString("ddMMMyyyy HH:mm:ss").ToUpper()} {component}");
				Console.WriteLine($"|   {(as_error ? "Error: " : "")}{message}");
			}

			if (values != null)
			{
				if (IsConsole)
				{
					Console.WriteLine("|   Values:");
				}
				foreach (string key in values.Keys)
				{
					log.AddInfo(key, values[key]);
					if (IsConsole)
					{
						Console.WriteLine($"|     {key,-20}: {values[key]}");
					}
				}
			}

			if (IsConsole)
			{
				Console.WriteLine($"+---------------");
			}

			log.WriteLog(false);
		}

		// Constructor de mensajes de errores internos
		public static string BuildExceptionMessage(Exception ex)
		{
			// Chains inner exception messages, each on a new line starting with "- ".
			StringBuilder sb = new StringBuilder();

			sb.Append(ex.Message);

			var current_ex = ex.InnerException;

			while (current_ex != null)
			{
				sb.Append("\n- ").Append(current_ex.Message);
				current_ex = current_ex.InnerException;
			}

			return sb.ToString();
		}

		// Encriptado de credenciales
		private static string EncryptString(string expression)
		{
			return Crypto.Encrypt(expression);
		}

		// Mostrar ayuda por comandos
		private static void ShowHelp()
		{
			Console.Write(@"
Consulta Glosas y Devoluciones - Service
Creado por RennoRo para VelsaZa (2025)
https://rennoro.co

Realiza consultas a Transfiriendo para la recepción y procesamiento de información
relacionada con glosas y devoluciones asociadas a facturas electrónicas emitidas
por prestadores de servicios de salud.
Parámetros de consola:
-c   Ejecución de este servicio por consola

-d   Activar Modo Debug

-e	 Encriptar cadena
     Uso: -e ""expresion""

");
		}
	}
}
