using System;
using System.Threading.Tasks;
using System.Windows;

namespace Calbevex.BELVIZA.DevicePluginService
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private App()
        {
            // The host exits when its last window closes.
            ShutdownMode = ShutdownMode.OnLastWindowClose;

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Both of these subscribe to the same dispatcher event, so every UI-thread exception
            // is logged twice.
            this.Dispatcher.UnhandledException += Dispatcher_UnhandledException;

            DispatcherUnhandledException += App_DispatcherUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [STAThread]
        [System.Security.SecurityCritical]
        public static void Main()
        {
            App app = new App();
            MainWindow window = new MainWindow();

            try
            {
                app.InitializeComponent();
                app.Run(window);
            }
            catch (Exception ex)
            {
                Utilities.Log.WriteError($"Uncaught Main() Exception{Environment.NewLine}{ex.Message}{Environment.NewLine}{ex.StackTrace}");

                // If the framework of application crash, then we exit the
                // application and schedule a task that restarts it.
                Utilities.Log.WriteInformation("Scheduling Restart Service...");
                // Shuts down before scheduling, so a failure inside RestartTask escapes Main with
                // nothing left to catch it.
                Application.Current.Shutdown();
                app.RestartTask();
            }
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Log the exception
            Utilities.Log.WriteError($"{GetType()} - Unhandled Exception{Environment.NewLine}{e.Exception.Message}{Environment.NewLine}{e.Exception.StackTrace}");
        }

        /// <summary>
        /// Logs exceptions thrown on any thread and schedules a restart of the application.
        /// </summary>
        /// <remarks>
        /// Use this event to note exceptions thrown on a thread that is not the main thread
        /// This event lets your application run and perform some action such as logging the exception before shutting down.
        /// </remarks>
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The object is not always an Exception; when it is not, the cast yields null and the
            // next line throws.
            var exception = e.ExceptionObject as Exception;

            Utilities.Log.WriteError($"{GetType()} - Uncaught Thread Exception{Environment.NewLine}{exception.Message}{Environment.NewLine}{exception.StackTrace}");

            // If the framework of application crash, then we
            // schedule a task that restarts the application.
            Utilities.Log.WriteInformation("Scheduling Restart Service...");

            // The runtime still terminates the process after this handler returns; the scheduled
            // task brings it back.
            RestartTask();
        }

        void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Utilities.Log.WriteError($"{GetType()} - Unhandled Exception{Environment.NewLine}{e.Exception.Message}{Environment.NewLine}{e.Exception.StackTrace}");

            // Marking it handled keeps the application running, and neither dispatcher handler
            // schedules a restart.
            e.Handled = true;
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Utilities.Log.WriteError($"{GetType()} - Unhandled Exception{Environment.NewLine}{e.Exception.Message}{Environment.NewLine}{e.Exception.StackTrace}");

            e.Handled = true;
        }

        private void RestartTask()
        {
            using(var taskService = new Microsoft.Win32.TaskScheduler.TaskService())
            {
                var ttd = taskService.NewTask();

                ttd.RegistrationInfo.Description = "Restart Plugin Service";

                // Start 10 seconds in the future
                var restartTime = DateTime.Now.AddSeconds(10);

                // Fires once, ten seconds from now, in local time.
                ttd.Triggers.Add(new Microsoft.Win32.TaskScheduler.TimeTrigger(restartTime));

                // Relative to the working directory, which is also the task's start folder, so the
                // log and the restarted process share it.
                System.IO.File.AppendAllText(System.IO.Path.Combine(Environment.CurrentDirectory, "Calbevex.BELVIZA.DevicePluginService.Recovery.txt"), $"{DateTime.Now:s}  Restart Plugin Service Scheduled at: {restartTime:s}{Environment.NewLine}");

                // The program path alone; Main takes no arguments.
                ttd.Actions.Add(new Microsoft.Win32.TaskScheduler.ExecAction(System.Reflection.Assembly.GetExecutingAssembly().Location, null, Environment.CurrentDirectory));

                // Registering under a fixed name replaces the previous recovery task instead of
                // adding another.
                taskService.RootFolder.RegisterTaskDefinition(@"Calbevex Plugin Service Recovery", ttd);
            }
            
        }
    }
}
