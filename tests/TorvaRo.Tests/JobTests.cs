/*
 * Drives the whole program as a user would, mostly through a new MainForm and, where start-up
 * behaviour matters, through the program's own entry point. Each test hands a body to Ui.Run,
 * which starts the form on its own UI thread, runs the body once the window is shown, answers and
 * collects message boxes, then closes the window. Checks made after Run read what outlives the
 * window: the files in the data folder, the error log and the returned message-box texts. Status
 * bar items are found by position (0 name, 2 version, 3 address, 4 clock), so reordering the bar
 * breaks these tests.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace TorvaRo.Tests
{
    /// <summary>One test for each job of the program, through MainForm as Program.Main starts it.</summary>
    public class JobTests : Ui
    {
        /// <summary>
        /// The exact start page; the browser's Source and the address item must equal it right
        /// after start.
        /// </summary>
        private const string Home = "https://www.accounting-portal.example/admin/login";
        /// <summary>
        /// Invokes the assembly's entry point, so tests that pass this to Run go through everything
        /// Program.Main does around Application.Run, not just MainForm.
        /// </summary>
        private static readonly Action Main = () =>
            typeof(MainForm).Assembly.EntryPoint!.Invoke(null, null);

        [Fact]
        public void StartShowsTheWindowTheBarAndTheHomePage()
        {
            Run(form =>
            {
                Assert.StartsWith("QUATALIX", form.Text);
                var items = Bar(form).Items;
                Assert.StartsWith("QUATALIX", items[0].Text);
                Assert.Equal("الإصدار 1.1", items[2].Text);
                // The support menu is the only drop-down button on the bar; it and both of its
                // entries must carry an icon.
                var support = items.OfType<ToolStripDropDownButton>().Single();
                Assert.NotNull(support.Image);
                Assert.Equal(2, support.DropDownItems.Count);
                Assert.All(support.DropDownItems.Cast<ToolStripItem>(), i => Assert.NotNull(i.Image));
                Assert.Equal(Home, Core(form).Source);
                // The browser profile must land in EBWebView under the data folder, which Ui
                // empties before each test.
                Assert.True(Directory.Exists(Path.Combine(DataFolder, "EBWebView")));
            });
        }

        [Fact]
        public void SecondStartLeavesTheFirstWindowAlone()
        {
            // The first window is also started through Main, so both starts take the same path.
            Run(form =>
            {
                // A second Main on another STA thread must return within ten seconds while the
                // first window stays the only MainForm.
                var second = new Thread(() => Main());
                second.SetApartmentState(ApartmentState.STA);
                second.Start();
                Assert.True(second.Join(TimeSpan.FromSeconds(10)));
                Assert.Single(Application.OpenForms.OfType<MainForm>());
            }, Main);
        }

        [Fact]
        public void NavigationStaysInThePortal()
        {
            Run(form =>
            {
                var core = Core(form);
                var address = Bar(form).Items[3];
                Assert.Equal(Home, address.Text);
                // A portal address without www still counts as the portal, and the address item
                // follows it.
                core.Navigate("https://accounting-portal.example/reports");
                Assert.Equal("https://accounting-portal.example/reports", address.Text);
                // Another host, and the portal over plain http, are both refused: Source stays on
                // the reports page.
                core.Navigate("https://elsewhere.example/");
                core.Navigate("http://accounting-portal.example/");
                // A popup to another host is refused, while a portal popup opens in the same view
                // and moves Source and the address item.
                core.RequestNewWindow("https://elsewhere.example/popup");
                Assert.Equal("https://accounting-portal.example/reports", core.Source);
                core.RequestNewWindow("https://www.accounting-portal.example/popup");
                Assert.Equal("https://www.accounting-portal.example/popup", core.Source);
                Assert.Equal(core.Source, address.Text);
            });
        }

        [Fact]
        public void DownloadsAreNumberedWhenTheNameIsTaken()
        {
            Run(form =>
            {
                var core = Core(form);
                // The first download keeps its name; a second with the same name gets " (2)"
                // before the extension, and its content shows it did not overwrite the first.
                Assert.Equal(Path.Combine(Downloads, "report.pdf"), core.Download("report.pdf", "1"));
                Assert.Equal(Path.Combine(Downloads, "report (2).pdf"), core.Download("report.pdf", "2"));
                Assert.Equal("2", File.ReadAllText(Path.Combine(Downloads, "report (2).pdf")));
            });
        }

        [Fact]
        public void PermissionsAreAllowedForThePortalOnly()
        {
            Run(form =>
            {
                var core = Core(form);
                // Only the portal origin is granted; any other origin is left at Default, so the
                // browser's own handling decides.
                Assert.Equal(CoreWebView2PermissionState.Allow,
                    core.RequestPermission("https://accounting-portal.example"));
                Assert.Equal(CoreWebView2PermissionState.Default,
                    core.RequestPermission("https://elsewhere.example"));
            });
        }

        [Theory]
        [InlineData(Keys.F5, true)]
        [InlineData(Keys.R, false)]
        public void ShortcutsInTheBrowserReload(Keys key, bool reloads)
        {
            Run(form =>
            {
                // Every reload shows up as one NavigationStarting, so this counter measures
                // reloads.
                int starts = 0;
                var web = form.Controls.OfType<WebView2>().Single();
                Core(form).NavigationStarting += (_, _) => starts++;
                // A key pressed in the browser reaches the window's shortcuts through KeyPreview.
                var args = new object[] { Message.Create(web.Handle, 0x100, (IntPtr)key, IntPtr.Zero) };
                // F5 must start exactly one navigation, while plain R, with no modifier, starts
                // none.
                Private(web, "ProcessKeyMessage", args);
                Assert.Equal(reloads ? 1 : 0, starts);
            });
        }

        [Fact]
        public void WindowIsRestoredOnScreenAndSavedOnClose()
        {
            // The saved x is far past any screen, so restoring must keep size and y but pull the
            // window back until its right edge meets the working area's; with a right edge at
            // 1920, x becomes 720.
            Write("window.json", """{"x":100000,"y":50,"w":1200,"h":800,"max":false}""");
            Rectangle restored = default, area = default;
            Run(form =>
            {
                restored = form.Bounds;
                area = Screen.FromControl(form).WorkingArea;
                // Closing must save these bounds; the file is compared as text, so key order and
                // formatting are fixed.
                form.Bounds = new Rectangle(20, 30, 1150, 750);
            });
            Assert.Equal(new Rectangle(area.Right - 1200, 50, 1200, 800), restored);
            Assert.Equal("""{"x":20,"y":30,"w":1150,"h":750,"max":false}""",
                File.ReadAllText(Path.Combine(DataFolder, "window.json")));
        }

        [Fact]
        public void SupportItemsOpenTheChats()
        {
            string bin = Path.Combine(DataFolder, "bin"), opened = Path.Combine(bin, "opened");
            Directory.CreateDirectory(bin);
            // A fake xdg-open, placed first on PATH, appends each argument it receives to the
            // opened file, recording the link the program hands the system instead of opening it.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
            // The test relies on sh and chmod being available, as on Linux.
            System.Diagnostics.Process.Start("chmod", $"+x '{bin}/xdg-open'").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH")!;
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                Run(form =>
                {
                    var support = Bar(form).Items.OfType<ToolStripDropDownButton>().Single();
                    support.DropDownItems[0].PerformClick();
                    support.DropDownItems[1].PerformClick();
                    // Opening happens outside the UI thread, so this pumps up to 100 × 50 ms,
                    // about five seconds, until both lines have arrived.
                    for (int i = 0; i < 100 && (!File.Exists(opened) || File.ReadAllLines(opened).Length < 2); i++)
                    {
                        Pump(50);
                    }
                });
            }
            finally
            {
                // PATH is restored even if Run throws, so later tests see the real one.
                Environment.SetEnvironmentVariable("PATH", path);
            }
            var lines = File.ReadAllLines(opened);
            // Each chat link must be opened exactly once, with its expected prefix.
            Assert.StartsWith("https://wa.me/", lines.Single(l => l.Contains("wa.me")));
            Assert.StartsWith("https://t.me/", lines.Single(l => l.Contains("t.me")));
        }

        [Fact]
        public void ClockShowsTheDateEverySecond()
        {
            Run(form =>
            {
                var clock = Bar(form).Items[4];
                // Emptying the text first means only a tick during the 1.2 s pump can fill it back
                // with the year and the time.
                clock.Text = "";
                Pump(1200);
                Assert.Contains(DateTime.Now.ToString("yyyy  HH:mm"), clock.Text);
            });
        }

        [Fact]
        public void BrowserFailureShowsTheStatusAndClosesTheWindow()
        {
            // Captured outside the body because the label text is checked after Run has closed the
            // window.
            Label? status = null;
            bool closed = false;
            var boxes = Run(form =>
            {
                status = form.Controls.OfType<Label>().Single();
                form.FormClosed += (_, _) => closed = true;
                // A render process exit must close the window at once, leaving the status text,
                // exactly one message box and a log line naming the failure kind.
                Core(form).FailProcess(CoreWebView2ProcessFailedKind.RenderProcessExited);
                Assert.True(closed);
            });
            Assert.Equal("انقطع الاتصال بالتطبيق", status!.Text);
            Assert.Contains("تعيد تشغيله", Assert.Single(boxes));
            Assert.Contains("ProcessFailed: kind=RenderProcessExited", Log);
        }

        [Fact]
        public void MissingRuntimeWarnsAndLoadsNoPage()
        {
            // The profile folder can't be made where a file stands in its place.
            Write("EBWebView", "");
            // With no usable profile folder no browser starts, so there is no core; exactly one
            // box names the runtime download page, and the log names the folder.
            var boxes = Run(form => Assert.Null(Core(form)));
            Assert.Contains("developer.microsoft.com/microsoft-edge/webview2", Assert.Single(boxes));
            Assert.Contains("EBWebView", Log);
        }

        [Fact]
        public void UnexpectedErrorShowsItsMessage()
        {
            var boxes = Run(form =>
            {
                bool thrown = false;
                // The flag makes only the first paint throw, so repaints don't keep raising
                // errors.
                form.Paint += (_, _) =>
                {
                    if (!thrown)
                    {
                        thrown = true;
                        throw new InvalidOperationException("boom");
                    }
                };
                // Main is used so the program's own unhandled-error handling catches the paint
                // exception and shows a box ending with its message.
                form.Invalidate();
                Pump(500);
            }, Main);
            Assert.Contains(boxes, b => b.EndsWith("boom"));
        }
    }
}
