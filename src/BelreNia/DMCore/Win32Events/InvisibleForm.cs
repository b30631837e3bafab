using System;
using System.Windows.Forms;
using Evritra.Modern.Plugins.BelreNia.DMCore.ErrorReporting;
using Evritra.Modern.Utilities.Services.Logging;

namespace BelreNia.DMCore.Win32Events
{
    /// <summary>
    /// A window that is never shown. It exists to receive device notifications, and its message
    /// loop is run by Win32EventAgent.
    /// </summary>
    public class InvisibleForm : Form
    {
        private readonly ErrorReportingAgent _errorReportingAgent;
        private bool _registered;

        public InvisibleForm(ErrorReportingAgent errorReportingAgent)
        {
            _errorReportingAgent = errorReportingAgent;
            ShowInTaskbar = false;
        }

        /// <summary>
        /// Reading Handle creates the window on the calling thread, so this must run on the thread
        /// that pumps the form's messages.
        /// </summary>
        public void RegisterForNotifications()
        {
            try
            {
                CardReaderNotification.RegisterCardReaderDeviceNotification(Handle);
                _registered = true;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in RegisterForNotifications, error: " + ex.Message);
                _errorReportingAgent?.LogError(140);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (_registered)
            {
                _registered = false;
                try
                {
                    CardReaderNotification.UnregisterCardReaderDeviceNotification();
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, "Exception occurred in UnregisterCardReaderDeviceNotification, error: " + ex.Message);
                }
            }
            base.Dispose(disposing);
        }
    }
}
