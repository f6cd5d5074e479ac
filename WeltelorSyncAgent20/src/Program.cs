/*
 * Dispatches on command-line arguments. Worker activation, printer tests and diagnostic export
 * each finish with an exit code and show no window. Otherwise Main sends uncaught UI, process and
 * background-task exceptions to ErrorCenter and picks an optional screenshot tab. It then requires
 * activation through a modal dialog before running the main window.
 */
using System;
using System.Windows;
using System.Threading.Tasks;

namespace Weltelor.SyncAgent20 {
    enum HealthLevel { Healthy, Information, Warning, Error, Blocked }
    sealed class AgentApplication : Application {
        [STAThread]
        public static int Main(string[] args) {
            if (args.Length == 3 && args[0] == "--activate-worker") return ActivationStore.RunActivationWorker(args[1], args[2]);
            // A printer test returns 0 when the send call completes and 4 when it throws; a
            // telemetry event is recorded either way.
            if (args.Length == 2 && (args[0] == "--test-printer-ticket" || args[0] == "--test-printer-qr")) {
                TelemetryIdentity.Ensure();
                bool qr=args[0]=="--test-printer-qr";
                try { RawPrinter.Send(args[1], qr ? RawPrinter.QrTest(TelemetryIdentity.ConnectorId) : RawPrinter.TicketTest(TelemetryIdentity.ConnectorId), qr?"WELTELOR Mini - Prueba QR":"WELTELOR Mini - Prueba 58mm"); TelemetryIdentity.Event(qr?"QR_TEST_TRANSPORT_ACCEPTED":"TICKET_TEST_TRANSPORT_ACCEPTED", args[1]); return 0; }
                catch (Exception ex) { TelemetryIdentity.Event("PRINT_TEST_FAILED", ex.GetType().Name); return 4; }
            }
            if (args.Length == 2 && args[0] == "--diagnostic-export") { ErrorCenter.Report("ARK-QA-000", "Prueba del manejador", new InvalidOperationException("Fallo simulado sin secretos"), "Ninguna acción; evidencia QA.", HealthLevel.Information, false); ErrorCenter.ExportTo(args[1]); return 0; }
            var app = new AgentApplication();
            // Marking the exception handled keeps the dispatcher running after a UI error.
            app.DispatcherUnhandledException += (sender,e) => { ErrorCenter.Report("ARK-UI-9000","Error no controlado en interfaz",e.Exception,"Exporta diagnóstico y reinicia el agente.",HealthLevel.Error,false); e.Handled=true; };
            AppDomain.CurrentDomain.UnhandledException += (sender,e) => ErrorCenter.Report("ARK-RUN-9000","Error fatal del proceso",e.ExceptionObject as Exception,"Reinicia el agente y comparte la evidencia.",HealthLevel.Blocked,false);
            TaskScheduler.UnobservedTaskException += (sender,e) => { ErrorCenter.Report("ARK-ASYNC-9000","Error en tarea de segundo plano",e.Exception,"Reintenta la operación.",HealthLevel.Error,true); e.SetObserved(); };
            // An argument that starts with "--screenshot" but matches no known suffix keeps the
            // default "Panel" tab.
            string screenshot=null; string screenshotTab="Panel"; if (args.Length==2 && args[0].StartsWith("--screenshot", StringComparison.Ordinal)) { screenshot=args[1]; if (args[0]=="--screenshot-diagnostic") screenshotTab="Diagnóstico"; else if (args[0]=="--screenshot-configuration") screenshotTab="Configuración"; else if (args[0]=="--screenshot-sync") screenshotTab="Sincronización"; else if (args[0]=="--screenshot-tickets") screenshotTab="Comprobantes"; else if (args[0]=="--screenshot-activity") screenshotTab="Actividad"; }
            // Screenshot mode skips the activation check. Explicit shutdown keeps the closing
            // dialog from ending the app before the main window exists. The app returns 2 unless
            // the dialog reports true, and afterwards closing the main window ends it.
            if (screenshot==null && !ActivationStore.IsActivated()) { app.ShutdownMode=ShutdownMode.OnExplicitShutdown; var win=new ActivationWindow(); bool? res=win.ShowDialog(); if (res!=true) { app.Shutdown(); return 2; } app.ShutdownMode=ShutdownMode.OnMainWindowClose; }
            return app.Run(new AgentWindow(screenshot,screenshotTab));
        }
    }
}
