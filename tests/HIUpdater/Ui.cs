using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace Tests.HIUpdater
{
    /// <summary>
    /// One UI thread with a message loop for all window tests; test code runs on it through
    /// Invoke and polls it with WaitFor.
    /// </summary>
    public static class Ui
    {
        private static readonly Control marshal;

        static Ui()
        {
            var ready = new ManualResetEvent(false);
            Control created = null;
            var thread = new Thread(() =>
            {
                created = new Control();
                created.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            marshal = created;
        }

        public static T Invoke<T>(Func<T> func)
        {
            return (T)marshal.Invoke(func);
        }

        public static void Invoke(Action action)
        {
            marshal.Invoke(action);
        }

        public static string Text(Form form, string control)
        {
            return Invoke(() => form.Controls.Find(control, true) is Control[] found && found.Length > 0 && found[0].Visible ? found[0].Text : null);
        }

        /// <summary>
        /// Polls the condition on the UI thread until it holds; fails the test after the timeout.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int timeoutMs, string what)
        {
            var sw = Stopwatch.StartNew();
            while (!Invoke(condition))
            {
                if (sw.ElapsedMilliseconds > timeoutMs)
                    throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }
    }
}
