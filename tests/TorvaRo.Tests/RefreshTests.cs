/*
 * Decides when MainForm reloads the page, from its refresh timer or when the window is activated,
 * and when a busy page postpones the reload with a reason written to error.log. Each case writes
 * settings.json, starts the form through Ui.Run, puts the page into a state, can make the last
 * load look long ago, then fires the timer tick or the activation directly.
 */
using System;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace TorvaRo.Tests
{
    /// <summary>Smart refresh: what reloads the page, and what postpones it with its reason.</summary>
    public class RefreshTests : Ui
    {
        /// <summary>
        /// No quiet wait after activity, so only whether the period is due decides.
        /// </summary>
        private const string Quiet = """{"quietseconds":0}""";

        /// <summary>
        /// Rows: due reloads; not due doesn't; refreshminutes 0 turns periodic refresh off even
        /// when due; with smartrefresh off, a focused field doesn't stop the reload.
        /// </summary>
        [Theory]
        [InlineData(Quiet, "", true, true)]
        [InlineData(Quiet, "", false, false)]
        [InlineData("""{"quietseconds":0,"refreshminutes":0}""", "", true, false)]
        [InlineData("""{"smartrefresh":false}""", "focus", true, true)]
        public void PeriodicRefreshReloadsWhenDue(string settings, string action, bool due, bool reloads)
        {
            // The reload and its log line must agree.
            Assert.Equal(reloads, Refresh(settings, action, due, onFocus: false));
            Assert.Equal(reloads, Log.Contains("تحديث (تحديث دوري)"));
        }

        [Theory]
        [InlineData("focus", "المستخدم عم يكتب بحقل")]
        [InlineData("modal", "في نافذة مفتوحة")]
        [InlineData("click", "آخر نشاط (click)")]
        [InlineData("load", "الصفحة لسّا بتحمّل")]
        [InlineData("null", "تعذّر قراءة حالة الصفحة")]
        public void BusyPagePostponesTheRefresh(string action, string reason)
        {
            // "{}" means defaults, with smart refresh on; each busy state must block a due reload
            // and log its own reason, which for a user event names the event.
            Assert.False(Refresh("{}", action, due: true, onFocus: false));
            Assert.Contains("تحديث متأجل (تحديث دوري): " + reason, Log);
        }

        [Theory]
        [InlineData(Quiet, true)]
        [InlineData("""{"quietseconds":0,"refreshonfocus":false}""", false)]
        public void ReturningToTheWindowRefreshes(string settings, bool reloads)
        {
            // Activation reloads a due page unless refreshonfocus is false.
            Assert.Equal(reloads, Refresh(settings, "", due: true, onFocus: true));
        }

        /// <summary>
        /// Rows: every value read from the file; no file gives the defaults 5, 60, true, true;
        /// unparsable JSON falls back to the same defaults.
        /// </summary>
        [Theory]
        [InlineData("""{"refreshminutes":7,"quietseconds":10,"smartrefresh":false,"refreshonfocus":false}""",
            7, 10, false, false)]
        [InlineData(null, 5, 60, true, true)]
        [InlineData("{", 5, 60, true, true)]
        public void SettingsComeFromTheFileOrDefaults(string? json, int minutes, int quiet, bool smart, bool onFocus)
        {
            // A null row writes nothing, so Settings.Load sees no file because Ui emptied the
            // folder.
            if (json is not null)
            {
                Write("settings.json", json);
            }
            var settings = Settings.Load();
            Assert.Equal((minutes, quiet, smart, onFocus),
                (settings.RefreshMinutes, settings.QuietSeconds, settings.SmartRefresh, settings.RefreshOnFocus));
        }

        /// <summary>Does what the page or its user does, makes the period due or not, then lets
        /// the timer tick or the window be activated; tells whether the page was reloaded.</summary>
        private static bool Refresh(string settings, string action, bool due, bool onFocus)
        {
            // Written before the form starts, so the settings are on disk when MainForm starts.
            Write("settings.json", settings);
            int starts = 0;
            Run(form =>
            {
                var core = Core(form);
                switch (action)
                {
                    case "focus": core.Focus("INPUT"); break;
                    case "modal": core.SetModalOpen(true); break;
                    case "click": core.UserEvent("click"); break;
                    case "load": core.Navigate("https://accounting-portal.example/reports"); break;
                    // A page's own script can leave the probe with no result, which comes back as null.
                    case "null": core.ExecuteScriptAsync("JSON.stringify = function(){};"); break;
                }
                // Subscribed after the action, so the navigation the "load" case starts isn't
                // counted as a reload.
                core.NavigationStarting += (_, _) => starts++;
                if (due)
                {
                    // Sets the private _lastLoaded to DateTime.MinValue, so the time since the
                    // last load is enormous and any nonzero period is due.
                    typeof(MainForm).GetField("_lastLoaded", BindingFlags.NonPublic | BindingFlags.Instance)!
                        .SetValue(form, DateTime.MinValue);
                }
                if (onFocus)
                {
                    // Calls the protected handlers directly instead of waiting for a real
                    // activation or tick.
                    Private(form, "OnActivated", EventArgs.Empty);
                }
                else
                {
                    Private(Private(form, "_refreshTimer")!, "OnTick", EventArgs.Empty);
                }
            });
            // Exactly one navigation means exactly one reload.
            return starts == 1;
        }
    }
}
