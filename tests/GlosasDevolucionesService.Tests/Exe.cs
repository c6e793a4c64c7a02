using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace GlosasDevolucionesService.Tests
{
	// Ejecuta el exe compilado como lo hace un usuario: con mono, en una copia de su carpeta
	internal class Exe : IDisposable
	{
		private static readonly string built = AppDomain.CurrentDomain.BaseDirectory;
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "gds-" + Guid.NewGuid().ToString("N"));
		public readonly StringBuilder Output = new StringBuilder();
		private readonly List<Process> processes = new List<Process>();

		public Exe()
		{
			Directory.CreateDirectory(Folder);
			foreach (string file in new[] { "GlosasDevolucionesService.exe", "GlosasDevolucionesService.exe.config", "AppEngine.dll", "Newtonsoft.Json.dll" })
				File.Copy(Path.Combine(built, file), Path.Combine(Folder, file));
		}

		// Cambia valores de appSettings en el config de la copia
		public void Configure(Dictionary<string, string> settings)
		{
			string path = Path.Combine(Folder, "GlosasDevolucionesService.exe.config");
			XDocument config = XDocument.Load(path);
			foreach (var setting in settings)
				config.Descendants("add").Single(e => (string)e.Attribute("key") == setting.Key).SetAttributeValue("value", setting.Value);
			config.Save(path);
		}

		// Inicia un programa en la carpeta; su salida se acumula en Output
		public Process Start(string file, string args)
		{
			var process = new Process { StartInfo = new ProcessStartInfo(file, args) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
			process.StartInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
			process.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
			process.ErrorDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
			process.Start();
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			processes.Add(process);
			return process;
		}

		// Ejecuta un programa hasta que termina; devuelve su código de salida y su salida
		public static (int, string) Run(string file, string args)
		{
			using (var exe = new Exe())
			{
				Process process = exe.Start(file, args);
				process.WaitForExit();
				return (process.ExitCode, exe.Text);
			}
		}

		public string Text { get { lock (Output) return Output.ToString(); } }

		// Contenido del log de la copia (Logs/LogYYYYMMDD.log)
		public string Log
		{
			get
			{
				string logs = Path.Combine(Folder, "Logs");
				return Directory.Exists(logs) ? string.Concat(Directory.GetFiles(logs, "Log*.log").Select(File.ReadAllText)) : "";
			}
		}

		// Tamaño del log: no crece mientras el servicio está en pausa
		public long LogLength
		{
			get { return Directory.GetFiles(Path.Combine(Folder, "Logs"), "Log*.log").Sum(f => new FileInfo(f).Length); }
		}

		public static int Count(string text, string value)
		{
			return (text.Length - text.Replace(value, "").Length) / value.Length;
		}

		public static void WaitFor(Func<bool> condition, int seconds, string what)
		{
			for (DateTime end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(200))
				if (DateTime.Now > end)
					throw new TimeoutException(what);
		}

		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		// Sustituto de Transfiriendo en un puerto libre; apunta a él TKN_url e INF_url
		public void StartStub(string client, string secret, int expires_in = 3600)
		{
			int port = FreePort();
			Start("python3", $"\"{Path.Combine(built, "transfiriendo.py")}\" {port} {client} {secret} {expires_in}");
			WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }, 10, "stub");
			Configure(new Dictionary<string, string> { { "TKN_url", $"http://127.0.0.1:{port}/token" }, { "INF_url", $"http://127.0.0.1:{port}/glosas" } });
		}

		// Credencial encriptada con el propio -e del exe
		public static string Encrypt(string expression)
		{
			return Run("mono", $"GlosasDevolucionesService.exe -e \"{expression}\"").Item2.Trim();
		}

		public void Dispose()
		{
			foreach (Process process in processes.Where(p => !p.HasExited))
			{
				process.Kill();
				process.WaitForExit();
			}
			Directory.Delete(Folder, true);
		}
	}
}
