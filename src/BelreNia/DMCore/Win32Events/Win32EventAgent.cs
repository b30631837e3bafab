/*
 * Starts one message loop on a thread-pool thread so a hidden form can receive Windows
 * notifications. Initialize creates the shared application context once, then the task builds the
 * agent, which registers the form, and pumps messages with Application.Run. Disposing the agent
 * disposes the form, then exits and disposes that context.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Evritra.Modern.Utilities.Services.Logging;

namespace BelreNia.DMCore.Win32Events
{
    public class Win32EventAgent : IDisposable
    {
        /// <summary>
        /// Shared by Initialize and every instance; being non-null is what marks initialization as
        /// done.
        /// </summary>
        static ApplicationContext _ctx;

        static Win32EventAgent _agent;

        private readonly InvisibleForm _eventForm;

        private Win32EventAgent(InvisibleForm eventForm)
        {
            _eventForm = eventForm;
            _eventForm.RegisterForNotifications();
        }

        public static void Initialize(InvisibleForm eventForm)
        {
            const Logger.LogSeverity INFO = Logger.LogSeverity.INFO;
            const Logger.LogSeverity ERROR = Logger.LogSeverity.ERROR;

            var methodName = MethodBase.GetCurrentMethod().Name;
            Logger.Log(INFO, $"Entered: {methodName}");
            // A repeated call returns here without starting a second loop or agent.
            if (_ctx != null)
            {
                Logger.Log(INFO, $"Already initialized. Exited: {methodName}");
                return;
            }
            _ctx = new ApplicationContext();

            try
            {
                Task.Run(() =>
                {
                    // Built inside the task, so the form registers on the same thread that then
                    // runs the message loop.
                    _agent = new Win32EventAgent(eventForm);
                    Application.Run(_ctx);
                });
            }
            catch (Exception e)
            {
                Logger.Log(ERROR, $"Exception caught in {methodName}, error: {e.Message}");
            }

            Logger.Log(INFO, $"Exited: {methodName}");
        }

        private void Dispose(bool disposing)
        {
            if (disposing == false)
                return;
            _eventForm?.Dispose();
            // Ends the message loop that Application.Run pumps on the pool thread.
            _ctx?.ExitThread();
            _ctx?.Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
