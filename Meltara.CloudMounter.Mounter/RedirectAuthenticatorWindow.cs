/*
 * Runs a browser sign-in on the UI thread and holds the calling thread until the user finishes.
 * The window closes as soon as the browser reaches a URI that isRedirect accepts, and closing it
 * releases the waiting caller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;
using System;

namespace Meltara.CloudMounter.Mounter
{
    public sealed class RedirectAuthenticatorWindow : Meltara.CloudMounter.Cloud.IRedirectAuthenticatorUI
    {
        private Dispatcher dispatcher;

        public string WindowTitle = "";

        public RedirectAuthenticatorWindow(Dispatcher uiThreadDispatcher)
        {
            dispatcher = uiThreadDispatcher;
        }

        public void Navigate(Uri authorizeUri, Func<Uri, bool> isRedirect)
        {
            using var eventHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

            // Invoke returns once the window is shown, because Show does not wait for it to close,
            // so the wait handle does the blocking. The caller must not be the UI thread, or
            // Closed could never run.
            dispatcher.Invoke(
                () => ShowWindow(authorizeUri, isRedirect, eventHandle));

            // Blocks until the window is closed
            eventHandle.WaitOne();
        }

        private void ShowWindow(Uri authorizeUri, Func<Uri, bool> isRedirect, EventWaitHandle waitHandle)
        {
            var window = new Window();
            var browser = new WebBrowser();
            // Navigation waits until the control has loaded.
            browser.Loaded += (s, e) => browser.Navigate(authorizeUri);
            browser.Navigated += (s, e) =>
            {
                // Every completed navigation is checked, and the first one that counts as a
                // redirect closes the window.
                if (isRedirect(e.Uri))
                    window.Close();
            };

            window.Content = browser;
            window.Title = WindowTitle;

            window.Closed += (s, ev) => waitHandle.Set();
            window.Show();
        }
    }
}
