/*
 * Each test copies the built exe into a fresh temporary folder through Exe. It then runs the copy
 * under mono, mono-service or installutil and checks the console output and the log written inside
 * that copy. Where a test starts the Python stub, Configure points the exe's TKN_url and INF_url
 * at it. Disposing Exe kills any process still running and deletes the folder, which is why every
 * test wraps it in using.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GlosasDevolucionesService.Tests
{
	// Una prueba por trabajo de JOBS.md, con el exe ejecutado como lo hace un usuario
	public class JobsTests
	{
		[Fact]
		public void HelpIsShownWithDashOrSlash()
		{
			// Both the dash and the slash forms must exit with code 0 and print the help banner.
			foreach (string option in new[] { "-?", "/?" })
			{
				var (code, output) = Exe.Run("mono", "GlosasDevolucionesService.exe " + option);
				Assert.Equal(0, code);
				Assert.Contains("Consulta Glosas y Devoluciones - Service", output);
			}
		}

		// Trabajos 2, 3 y 5: credenciales hechas con -e, consulta por consola, log junto al exe
		[Fact]
		public void ConsoleRunPostsWithCredentialsMadeByEncrypt()
		{
			using (var exe = new Exe())
			{
				exe.StartStub("cliente-prueba", "secreto-prueba");
				// Each Exe.Encrypt call runs -e in its own separate copy of the exe. The tested
				// copy can still decrypt the result because the AppEngine key is the same fixed
				// value in every copy.
				exe.Configure(new Dictionary<string, string> {
					{ "TKN_username", Exe.Encrypt("cliente-prueba") },
					{ "TKN_password", Exe.Encrypt("secreto-prueba") }
				});
				exe.Start("mono", "GlosasDevolucionesService.exe -c -d");

				Exe.WaitFor(() => exe.Text.Contains("\"numero_factura\": \"consecutivo2\""), 30, "respuesta");
				Assert.Contains("Token generado con éxito", exe.Text);
				Assert.Contains("Running...", exe.Text);
				Assert.Contains("\"referencia\": \"SETT1\"", exe.Log);
				// Exactly one log file must match the name Log followed by today's date in
				// yyyyMMdd form.
				Assert.Single(Directory.GetFiles(Path.Combine(exe.Folder, "Logs"), $"Log{DateTime.Now:yyyyMMdd}.log"));
			}
		}

		[Fact]
		public void ServicePausesContinuesAndStops()
		{
			using (var exe = new Exe())
			{
				exe.StartStub("glosas-cliente", "glosas-secreto");
				exe.Configure(new Dictionary<string, string> { { "IsDebug", "true" } });
				Process service = exe.Start("mono-service", "--debug -l:service.lock GlosasDevolucionesService.exe");
				// mono-service maps SIGUSR1 to pause, SIGUSR2 to continue and SIGTERM to stop, so
				// the pid is kept to send those signals with kill.
				int pid = service.Id;
				Exe.WaitFor(() => exe.Log.Contains("Call_Transfiriendo()"), 30, "primera consulta");

				Process.Start("kill", $"-USR1 {pid}").WaitForExit();
				Exe.WaitFor(() => exe.Log.Contains("Pausando servicio"), 10, "pausa");
				// The wait lets a pass already under way finish writing, so the size measured next
				// counts as the paused size and must not change over the following three seconds.
				System.Threading.Thread.Sleep(1500);
				long length = exe.LogLength;
				System.Threading.Thread.Sleep(3000);
				Assert.Equal(length, exe.LogLength);
				// Counting the passes made so far lets the resume be detected as a new Running...
				// line.
				int running = Exe.Count(exe.Log, "Running...");

				Process.Start("kill", $"-USR2 {pid}").WaitForExit();
				Exe.WaitFor(() => Exe.Count(exe.Log, "Running...") > running, 10, "continuar");
				// Se detiene en pausa: el proceso debe terminar
				Process.Start("kill", $"-USR1 {pid}").WaitForExit();
				// This checks a stop from the paused state: the second pause must be logged before
				// TERM is sent, and then the process must exit within ten seconds.
				Exe.WaitFor(() => Exe.Count(exe.Log, "Pausando servicio") == 2, 10, "segunda pausa");
				Process.Start("kill", $"-TERM {pid}").WaitForExit();
				Exe.WaitFor(() => exe.Log.Contains("Deteniendo servicio"), 10, "detener");
				Assert.True(service.WaitForExit(10000), "el servicio sigue vivo tras detenerlo");

				string log = exe.Log;
				Assert.True(log.IndexOf("Iniciando servicio") < log.IndexOf("Pausando servicio"));
				Assert.True(log.IndexOf("Pausando servicio") < log.IndexOf("Reanudando servicio"));
				Assert.True(log.IndexOf("Reanudando servicio") < log.IndexOf("Deteniendo servicio"));
			}
		}

		[Fact]
		public void InstallutilInstallsAndUninstalls()
		{
			using (var exe = new Exe())
			{
				// The exe is installed first and then uninstalled with /u. The trailing space
				// keeps the option apart from the exe name.
				foreach (string option in new[] { "", "/u " })
				{
					var process = exe.Start("mono", $"/usr/lib/mono/4.5/installutil.exe {option}GlosasDevolucionesService.exe");
					process.WaitForExit();
					Assert.Equal(0, process.ExitCode);
				}
				Assert.Contains("OnCommitted", exe.Text);
				Assert.Contains("OnAfterUninstall", exe.Text);
			}
		}

		[Fact]
		public void LocalDateIsBogota()
		{
			// 13:10 UTC must become 08:10, which is five hours behind UTC.
			Assert.Equal(new DateTime(2025, 1, 15, 8, 10, 0), Configurations.getLocalDate(new DateTime(2025, 1, 15, 13, 10, 0, DateTimeKind.Utc)));
		}
	}
}
