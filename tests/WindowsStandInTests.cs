/*
 * Checks that a credential is stored as given and that the user ID is read from it. Also checks
 * that Win32EventAgent.Initialize runs the hidden event form's message loop on its own thread and
 * registers card-reader notifications without logging an Error event. A second Initialize must
 * return within a second.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using BelreNia.DMCore;
using BelreNia.DMCore.Utilities;
using BelreNia.DMCore.Win32Events;
using Xunit;

namespace DMCore.Tests
{
    [Collection("DMCore")]
    public class WindowsStandInTests
    {
        [Fact]
        public void CredentialIsStoredAndItsUserIdRead()
        {
            CredentialMethods.PutCredential("not a pair");
            Assert.Equal("not a pair", CredentialMethods.GetCredential());
            // A credential without a comma gives a different user ID on each call.
            Assert.NotEqual(CredentialMethods.GetUserId(), CredentialMethods.GetUserId());

            string userId = Guid.NewGuid().ToString();
            // For "userId,secret", the part before the comma is returned as the user ID.
            string credential = userId + "," + new string('a', 128);
            CredentialMethods.PutCredential(credential);
            Assert.Equal(credential, CredentialMethods.GetCredential());
            Assert.Equal(userId, CredentialMethods.GetUserId());
        }

        [Fact]
        public void EventFormRegistersForNotificationsOnItsOwnMessageLoop()
        {
            TestEnvironment.UseConfig("ErrorLoggingEnabled=true");
            TestEnvironment.TakeQualityStatsEvents();
            InvisibleForm form = DMCoreProcessor.Instance.EventForm;

            Win32EventAgent.Initialize(form);
            var clock = Stopwatch.StartNew();
            // The form's handle is created on the loop thread, so the test polls for up to 20
            // seconds before invoking it.
            while (!form.IsHandleCreated && clock.Elapsed < TimeSpan.FromSeconds(20))
            {
                Thread.Sleep(50);
            }
            // Invoke runs the lambda on the form's own thread, which must differ from the test
            // thread.
            int loopThread = (int)form.Invoke(new Func<int>(() => Thread.CurrentThread.ManagedThreadId));
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, loopThread);
            Assert.False(form.Visible);
            // Reads the private static notification handle by reflection; a non-zero value means
            // registration took place.
            var handle = (IntPtr)typeof(InvisibleForm).Assembly.GetType("BelreNia.DMCore.Win32Events.CardReaderNotification")
                .GetField("_notificationHandleDevice", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.NotEqual(IntPtr.Zero, handle);
            Assert.DoesNotContain(TestEnvironment.TakeQualityStatsEvents(), e => e.Name == "Error");

            clock.Restart();
            Win32EventAgent.Initialize(form);
            // An already running loop is reused, so the second call returns quickly.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(1));
        }
    }
}
