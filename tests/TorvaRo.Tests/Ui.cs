/*
 * Starts the program on a dedicated STA thread and runs a test body on that thread once the main
 * window is up. Two Windows Forms timers share the work: one keeps closing message boxes and
 * records their text, the other waits for a shown MainForm with nothing else open, runs the body,
 * then closes the form so Application.Run returns and the thread ends. An exception from the body
 * is kept and rethrown on the test thread once the UI thread has finished, and helpers reach the
 * form's controls and private members by type and reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorvaRo.Tests
{
    /// <summary>
    /// Runs the program on a UI thread of its own. Every message box is answered with Cancel and
    /// its text kept (read from Mono's MessageBoxForm); the body runs once the main window has
    /// been shown, and the window is closed after.
    /// Each test starts from an empty data folder and Downloads folder (HOME is a scratch folder).
    /// </summary>
    public abstract class Ui
    {
        /// <summary>
        /// Both folders are deleted before each test; the data folder is recreated, while Downloads
        /// is left absent.
        /// </summary>
        protected static readonly string DataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorvaRo");
        protected static readonly string Downloads = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        protected Ui()
        {
            foreach (string folder in new[] { DataFolder, Downloads }.Where(Directory.Exists))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(DataFolder);
        }

        /// <summary>
        /// Empty when no log exists, so Contains checks fail instead of throwing.
        /// </summary>
        protected static string Log =>
            File.Exists(Path.Combine(DataFolder, "error.log"))
                ? File.ReadAllText(Path.Combine(DataFolder, "error.log"))
                : "";

        protected static void Write(string name, string text) =>
            File.WriteAllText(Path.Combine(DataFolder, name), text);

        private protected static List<string> Run(Action<MainForm> body, Action? start = null)
        {
            var boxes = new List<string>();
            Exception? error = null;
            var thread = new Thread(() =>
            {
                // Two timers, as a timer doesn't tick again while its own handler runs.
                using var answer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
                using var begin = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
                // Only visible boxes owned by this thread are closed; the list is copied first
                // because closing a box changes OpenForms.
                answer.Tick += (_, _) =>
                {
                    foreach (var box in Application.OpenForms.Cast<Form>()
                        .Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible && !f.InvokeRequired)
                        .ToList())
                    {
                        boxes.Add((string)Private(box, "msgbox_text")!);
                        box.Close();
                    }
                };
                begin.Tick += (_, _) =>
                {
                    // Waits until MainForm is visible, nothing else is (a box would make the count
                    // more than one), and Form's private shown_raised says Shown has fired.
                    var open = Application.OpenForms.Cast<Form>()
                        .Where(f => f.Visible && !f.InvokeRequired).ToList();
                    var form = open.OfType<MainForm>().FirstOrDefault();
                    if (form is null || open.Count > 1 ||
                        !(bool)typeof(Form).GetField("shown_raised", Hidden).GetValue(form))
                    {
                        return;
                    }
                    // Stopped first so the body runs once, even while Pump lets this timer's
                    // messages through.
                    begin.Stop();
                    try
                    {
                        // Lets start-up work queued after Shown finish before the body looks at
                        // the window.
                        Pump(200);
                        body(form);
                    }
                    catch (Exception ex)
                    {
                        // Kept for the test thread; the form is closed whether or not the body
                        // failed.
                        error = ex;
                    }
                    form.Close();
                };
                (start ?? (() => Application.Run(new MainForm())))();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Fails if the window hasn't closed and the thread ended within 60 seconds.
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "the window did not close");
            if (error is not null)
            {
                // Rethrows with the original stack trace, so the failure points at the body.
                ExceptionDispatchInfo.Capture(error).Throw();
            }
            return boxes;
        }

        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Runs pending messages at least once even for zero, letting timers and posted work
        /// proceed while a body blocks the message loop.
        /// </summary>
        protected static void Pump(int milliseconds)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            do
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            while (DateTime.Now < end);
        }

        /// <summary>
        /// Single throws unless exactly one browser control exists; the returned core is null if
        /// the browser never started.
        /// </summary>
        private protected static CoreWebView2 Core(MainForm form) =>
            form.Controls.OfType<WebView2>().Single().CoreWebView2;

        private protected static StatusStrip Bar(MainForm form) => form.Controls.OfType<StatusStrip>().Single();

        /// <summary>Reads a private field, or calls a private method with these arguments.</summary>
        protected static object? Private(object target, string name, params object[] args)
        {
            var type = target.GetType();
            var field = type.GetField(name, Hidden);
            return field is not null
                ? field.GetValue(target)
                : type.GetMethods(Hidden).First(m => m.Name == name).Invoke(target, args);
        }
    }
}
