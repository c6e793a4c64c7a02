using System;
using System.ServiceProcess;
using System.Threading;
using AppEngine.Lib;
using AppEngine.Settings;

namespace GlosasDevolucionesService
{
	/// <summary>
	/// Runs the same worker loop under the service control manager or from the console.
	/// </summary>
	public class Service : ServiceBase
	{
		private const string MODULE_NAME = "GlosasDevolucionesService";

		// Propiedades
		public bool KeepRunning { get; private set; }
		public bool PauseExecution { get; private set; }
		private bool ConsoleMode;
		private bool DebugMode;

		/// <summary>
		/// The event gates the worker loop: set lets it run, reset holds it at WaitOne while
		/// paused.
		/// </summary>
		ManualResetEvent control_execution;
		private TransfiriendoInfo info;

		public Service()
		{
			KeepRunning = false;
			PauseExecution = false;
			DebugMode = false;
			ConsoleMode = false;
			control_execution = new ManualResetEvent(false);
			CanPauseAndContinue = true;
			CanShutdown = true;
		}

		// Ejecutar como consola
		public void StartExecution()
		{
			DebugMode = MainController.DebugMode;
			ConsoleMode = MainController.IsConsole;
			KeepRunning = true;
			PauseExecution = false;
			// The event must be set before the thread starts, or the first WaitOne would block.
			control_execution.Set();

			Thread running = new Thread(Execute);

			running.Priority = ThreadPriority.BelowNormal;
			running.Start();

			if (MainController.IsConsole)
			{
				Console.WriteLine("Oprima Ctrl+C para finalizar ejecución");
				Console.WriteLine();
				Console.WriteLine();

				// In console mode this blocks until the worker thread exits; as a service OnStart
				// must return, so there is no Join.
				running.Join();
			}
		}

		// Collect resources before termination
		private void ReleaseResources()
		{
		}

		// Evento de Inicio de servicio
		protected override void OnStart(string[] args)
		{
			base.OnStart(args);

			MainController.WriteLog("OnStart", "Iniciando servicio", as_error: false);
			StartExecution();
		}

		// Continuar proceso del servicio después de Pausar
		protected override void OnContinue()
		{
			base.OnContinue();

			PauseExecution = false;
			MainController.WriteLog("OnContinue", "Reanudando servicio", as_error: false);
			control_execution.Set();
		}

		// Pausar proceso de servicio
		protected override void OnPause()
		{
			base.OnPause();
			PauseExecution = true;
			MainController.WriteLog("OnPause", "Pausando servicio", as_error: false);
			// Resetting makes the worker block in WaitOne until OnContinue sets the event again.
			control_execution.Reset();

		}

		protected override void OnShutdown()
		{
			base.OnShutdown();

			MainController.WriteLog("OnShutdown", "Apagado de sistema operativo recibido", as_error: false);
			// The loop only checks KeepRunning between iterations, so it ends after its current
			// wait; Set also ends the wait of a paused loop.
			KeepRunning = false;
			control_execution.Set();
		}

		// Evento de parado de servicio
		protected override void OnStop()
		{
			base.OnStop();

			MainController.WriteLog("OnStop", "Deteniendo servicio", as_error: false);
			KeepRunning = false;
			// Un servicio en pausa sigue en WaitOne hasta que el evento se activa
			control_execution.Set();
		}

		// Método para ejecución en Consola y Servicio
		private void Execute()
		{
			// Log Inicio de servicio
			MainController.WriteLog("Execute()", "Iniciando ejecución", as_error: false);
			info = new TransfiriendoInfo(this);

			// Ejecución del servicio
			while (KeepRunning)
			{
				if (!PauseExecution)
				{
					// Reset then WaitOne with a timeout is a sleep of 10 s in console or 1 s as a
					// service, which OnContinue can end early; Set afterwards keeps the next
					// WaitOne from blocking, unless a pause came in during the wait.
					control_execution.Reset();
					control_execution.WaitOne(MainController.IsConsole ? 10000 : 1000);
					if (!PauseExecution)
						control_execution.Set();
				}

				// Pausar ejecución se liberan recursos
				if (PauseExecution)
				{
					ReleaseResources();
				}

				control_execution.WaitOne();

				if (MainController.DebugMode && MainController.VerboseRunning)
					MainController.WriteLog("Execute()", "Running...", as_error: false);

				Call_Transfiriendo();
			}
		}

		private void Call_Transfiriendo()
		{
			if (MainController.DebugMode && MainController.VerboseRunning)
				MainController.WriteLog("Execute()", "Lanzando tarea de consulta", as_error: false);

			try
			{
				var respuesta = info.LoadJSON(ConfigurationManager.GetConfiguration(Configurations.Urlinfo, string.Empty));
				if (respuesta != null)
					MainController.WriteLog("Call_Transfiriendo()", respuesta.ToString(), as_error: false);
			}
			catch (Exception ex)
			{
				MainController.WriteLog("Call_Transfiriendo()", "Error en consulta: " + MainController.BuildExceptionMessage(ex), as_error: true);
			}
		}
	}
}
