/*
 * Reports exceptions to Sentry. LogException queues a background task that calls GetSentry to
 * initialise the SDK, captures the exception, then disposes the SDK handle when the task ends.
 * GetSentry builds the DSN from Key, Host and Project, and tags the scope with the runtime
 * description and an encoded user name, ignoring any failure while tagging. ExecuteXamlParse wraps
 * a component initialiser so that its exception is reported and then rethrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Sentry;
using Sentry.Protocol;

namespace Quadelio.Blackreef.Core.Helpers;

public static class ExceptionHelper
{
    private const int Project = 4;
    private const string Host = "errors.example";
    private const string Key = "SENTRY_PUBLIC_KEY";

    // ReSharper disable once MemberCanBePrivate.Global
    public static void LogException(Exception ex)
    {
        // Reporting runs on the thread pool and is not awaited, so the caller continues at once;
        // any failure inside, including SDK setup, is discarded.
        Task.Run(() =>
        {
            try
            {
                using var sentry = GetSentry();
                Sentry.SentrySdk.CaptureException(ex);
            }
            catch (Exception)
            {
                // ignored
            }
        });
    }

    public static void ExecuteXamlParse(Action componentInitializer)
    {
        try
        {
            componentInitializer();
        }
        catch (Exception e)
        {
            LogException(e);

            // A bare throw rethrows the exception with its original stack trace after it has been
            // queued for reporting.
            throw;
        }
    }

    public static IDisposable GetSentry()
    {
        var sentry = Sentry.SentrySdk.Init(options =>
        {
            options.Dsn = new Sentry.Dsn($"https://{Key}@{Host}/{Project}");
            options.ReportAssemblies = false;
        });
        Sentry.SentrySdk.ConfigureScope(scope =>
        {
            try
            {
                scope.SetTag("runtime", RuntimeInformation.FrameworkDescription);
                scope.ApplyUserName();
            }
            catch (Exception)
            {
                // ignored
            }
        });

        return sentry;
    }

    /// <summary>
    /// Leaves the scope's user unset when the account name is blank. Otherwise it stores the Base64
    /// of the UTF-8 bytes, e.g. "bob" becomes "Ym9i".
    /// </summary>
    private static void ApplyUserName(this BaseScope scope)
    {
        var userName = Environment.UserName;
        if (string.IsNullOrWhiteSpace(userName))
        {
            return;
        }

        var byteArray = System.Text.Encoding.UTF8.GetBytes(userName);
        scope.User = new User
        {
            Username = Convert.ToBase64String(byteArray),
        };
    }
}
