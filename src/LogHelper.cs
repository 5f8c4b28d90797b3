using Finch.Properties;
using Sentry;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;


namespace Finch
{
    internal static class LogHelper
    {
        // Cached once per load: this plugin's assembly. Used to decide whether an
        // exception belongs to this plugin (sent to Sentry) or to a host app, a
        // plugin sharing the same DLL folder, or Revit itself (never sent).
        private static readonly Assembly FinchAssembly = typeof(LogHelper).Assembly;

        // Returns true if the exception was thrown from code in this plugin's assembly.
        // Checks both the exception's own stack and the stacks of any nested/inner
        // exceptions, so failures that get wrapped and rethrown are still attributed.
        internal static bool IsFinchException(Exception ex)
        {
            if (ex == null)
                return false;

            var frames = new StackTrace(ex, false).GetFrames();
            // The frame search runs before recursion so the outermost exception short-circuits;
            // frames with no method info are skipped.
            if (frames != null && frames.Any(f => f?.GetMethod()?.Module?.Assembly == FinchAssembly))
                return true;

            // Only an AggregateException's own inner list is searched, as InnerException would
            // give just its first child.
            if (ex is AggregateException aggregate)
                return aggregate.InnerExceptions.Any(IsFinchException);

            return IsFinchException(ex.InnerException);
        }

        internal static void InitSentry()
        {
            // Checked at init only; turning the flag on later leaves Sentry uninitialised while
            // capture calls still run.
            if(!enableSentryLogging)
            {
                return;
            }
            SentrySdk.Init(o => {
                o.Dsn = "YOUR_SENTRY_DSN";
                // Sentry ships no default exclusion list for unobserved-task exceptions,
                // and we install a filter that would otherwise mark the whole queue as
                // "handled" - silently dropping legitimate telemetry. Disable instead.
                o.DisableUnobservedTaskExceptionCapture();

                // This is shared plugin telemetry: events reach us via static entry
                // points while hosted inside an unknown environment (a host app, a
                // plugin sharing this DLL folder, or Revit itself). Only report
                // exceptions raised by this plugin's code; let everything else
                // through to whatever observes it externally.
                o.SetBeforeSend((evt, hint) =>
                {
                    // Events without an exception, such as captured messages, always pass the
                    // filter.
                    if (evt.Exception != null && !IsFinchException(evt.Exception))
                        return null;
                    return evt;
                });

                o.Debug = Settings.Default.Debug;
                o.Release = ConfigHelper.GetPluginVersion();
            });
        }

        public static bool enableSentryLogging { get; set; } = true;

        internal static void Debug(string msg)
        {
            FinchWindow.Instance.Debug(msg);
        }

        internal static void Info(string msg)
        {
            FinchWindow.Instance.WriteLine(msg);
        }

        internal static void WriteError(string msg)
        {
            FinchWindow.Instance.WriteLine(msg);
        }

        internal static void CaptureWarning(string msg)
        {
            if (!enableSentryLogging)
            {
                return;
            }

            SetScope();
            SentrySdk.CaptureMessage(msg, SentryLevel.Warning);
            // 10000 ticks is one millisecond; the flush is not awaited, so capture calls return
            // immediately.
            SentrySdk.FlushAsync(new TimeSpan(10000));
        }

        internal static void CaptureError(string msg)
        {
            if (!enableSentryLogging)
            {
                return;
            }

            SetScope();
            SentrySdk.CaptureMessage(msg, SentryLevel.Error);
            SentrySdk.FlushAsync(new TimeSpan(10000));
        }

        internal static void CaptureException(Exception exception)
        {
            if (!enableSentryLogging)
            {
                return;
            }

            SetScope();
            SentrySdk.CaptureException(exception);
            SentrySdk.FlushAsync(new TimeSpan(10000));
        }

        static string _user = "Not set";
        static string _cachedProjectId = "Unset";
        static string _cachedVariantId = "Unset";

        /// <summary>
        /// Re-applies the cached user identity to the Sentry scope before capturing
        /// </summary>
        private static void SetScope()
        {
            if(!enableSentryLogging)
            {
                return;
            }

            SetSentryUserScope(_user);
        }
        /// <summary>
        /// Adds user identity to Sentry scope. Used in logging.
        /// </summary>
        internal static void SetSentryUserScope(string userEmail)
        {
            if(!enableSentryLogging)
            {
                return;
            }

            // Cache currently selected project and variant
            string selectedProjectId = _cachedProjectId;
            string selectedVariantId = _cachedVariantId;

            // Null or empty user is stored as "not logged in", so later SetScope calls re-send
            // that label.
            if (userEmail == null || userEmail == "")
            {
                userEmail = "not logged in";
            }
            _user = userEmail;

            SentrySdk.ConfigureScope(scope => {
                scope.User = new SentryUser { Username = userEmail };
                scope.SetTag("revitVersion", ConfigHelper.GetRevitVersion());
                scope.SetTag("project", selectedProjectId);
                scope.SetTag("variant", selectedVariantId);
            });
        }

        /// <summary>
        /// Used when root window is first ready
        /// </summary>
        public static void SetSentryScope()
        {
            if(!enableSentryLogging)
            {
                return;
            }
            if (FinchWindow.Instance.SelectedProject != null)
                _cachedProjectId = FinchWindow.Instance.SelectedProject.Id; // Grab current project
            if (FinchWindow.Instance.SelectedVariant != null)
                _cachedVariantId = FinchWindow.Instance.SelectedVariant.Id; // Grab current variant
            // Refreshes the cached project and variant, then re-applies them with the current
            // user; a null selection keeps the previous cached id.
            SetSentryUserScope(AuthHelper.LoggedInUser);
        }

        public static void SetSentryTag(string tagName, string tagValue)
        {
            if (!enableSentryLogging)
            {
                return;
            }

            // Null or empty tag values become "unset" so the tag is always present in the scope.
            if (tagValue == null || tagValue == "")
            {
                tagValue = "unset";
            }

            SentrySdk.ConfigureScope(scope => {
                scope.SetTag(tagName, tagValue);
            });
        }
    }
}
