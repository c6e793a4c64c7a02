/*
 * Registers the executable as a Windows service when an installer tool honors RunInstaller(true).
 * The service runs under LocalSystem, starts automatically at boot, and gets its name, display
 * name and description from the constructor.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using AppEngine.Lib;
using AppEngine.Settings;

namespace ConsultaFasecolda
{
	// INSTALADOR DE SERVICIO WINDOWS
	[RunInstaller(true)]
	public class SrvInstaller : Installer
	{
		ServiceProcessInstaller serviceProcessInstaller;
		ServiceInstaller serviceInstaller;

		public SrvInstaller()
		{
			serviceProcessInstaller = new ServiceProcessInstaller();
			serviceInstaller = new ServiceInstaller();

			serviceProcessInstaller.Account = ServiceAccount.LocalSystem;

			serviceInstaller.StartType = ServiceStartMode.Automatic;
			serviceInstaller.ServiceName = "ConsultaGlosasDevoluciones";
			serviceInstaller.DisplayName = "Transfiriendo: Consulta Glosas y Devoluciones";
			// The five lines are joined with newline characters into one multi-line description.
			serviceInstaller.Description = string.Join("\n", new string[] {
				$"Realiza consultas a Transfiriendo para la recepción y procesamiento de información",
				$"relacionada con glosas y devoluciones asociadas a facturas electrónicas emitidas",
				$"por prestadores de servicios de salud.",
				$"Para más información ejecutar el servicio por consola con los modificadores -c o -?",
				$"Soporte https://rennoro.co"
			});

			// Both installers are needed: the process installer supplies the account and the
			// service installer registers the service itself.
			this.Installers.Add(serviceProcessInstaller);
			this.Installers.Add(serviceInstaller);
		}
	}
}
