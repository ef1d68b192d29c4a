using System.Net;
using System.Text.RegularExpressions;

namespace ExplorerNative;

public static class SyncBackoff
{
    /// <summary>The most one wait should ever last.</summary>
    public static readonly TimeSpan Cap = TimeSpan.FromMinutes(5);

    private static readonly TimeSpan First = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long to wait before attempting number <paramref name="attempt"/> again, counted from
    /// zero. The wait doubles with each attempt up to the cap, and a little of it is random.
    /// </summary>
    public static TimeSpan Delay(int attempt, TimeSpan? retryAfter, double jitter)
    {
        // Attempt 0 waits 2 s and attempt 3 waits 16 s, while attempt 8 has its 512 s cut to the
        // 300 s cap. A negative attempt counts as zero.
        var grown = Math.Min(
            First.TotalSeconds * Math.Pow(2, Math.Clamp(attempt, 0, 30)), Cap.TotalSeconds);
        // Spread over the upper half of the wait. retryAfter is the server's own instruction
        // and wins where it is longer.
        var jittered = TimeSpan.FromSeconds(grown * (1 - 0.5 * Math.Clamp(jitter, 0, 1)));
        // Jitter 0 keeps the full wait and 1 halves it. A longer retryAfter is returned as given,
        // even past the cap.
        return retryAfter is { } after && after > jittered ? after : jittered;
    }

    /// <summary>
    /// Whether the failure is a daily cap, which only lifts after a long wait.
    /// </summary>
    public static bool IsDailyLimit(Exception error)
    {
        // Inner errors are searched too, so a wrapped daily cap still counts.
        for (var e = error; e != null; e = e.InnerException)
        {
            if (e is DriveQuotaException quota && quota.ResetsOnItsOwn) return true;
            if (e is DriveClient.DriveStatusException s && s.Status == 403 &&
                s.Reason == "dailyLimitExceeded") return true;
        }
        return false;
    }

    /// <summary>
    /// Whether a failed attempt is worth repeating at all. Declaring something transient wastes
    /// backed-off attempts on a permission problem, and declaring it not wastes the whole sync.
    /// </summary>
    public static bool IsTransient(Exception error)
    {
        // A request that may or may not have reached the drive is not repeated blindly.
        if (DriveClient.UnknownIfLandedException.In(error)) return false;

        // The first quota or answered status found in the chain decides, and nothing wrapped
        // inside it is looked at.
        for (var e = error; e != null; e = e.InnerException)
        {
            // A quota that resets on its own is worth waiting for; one that does not never is.
            if (e is DriveQuotaException quota) return quota.ResetsOnItsOwn;

            // A daily cap lifts on its own, so it is worth repeating, though only after a long wait.
            if (e is DriveClient.DriveStatusException s && s.Status == 403 && s.Reason == "dailyLimitExceeded")
                return true;

            // A status the drive answered with has already been judged transient or not.
            if (e is DriveClient.DriveStatusException status && status.Status > 0)
                return status.Transient;
            // Any other status falls through to the message checks.
            if (e is HttpRequestException http && http.StatusCode is HttpStatusCode.RequestTimeout
                    or HttpStatusCode.TooManyRequests or HttpStatusCode.InternalServerError
                    or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable
                    or HttpStatusCode.GatewayTimeout)
                return true;
            var message = e.Message ?? "";
            if (message.Contains("userRateLimitExceeded", StringComparison.Ordinal) ||
                message.Contains("rateLimitExceeded", StringComparison.Ordinal)) return true;
            if (Status.IsMatch(message)) return true;
        }
        return false;
    }

    /// <summary>
    /// The code must follow the start, "failed ", "answered " or "status " and end there, so "5000"
    /// does not match.
    /// </summary>
    private static readonly Regex Status = new(
        @"(?:^|failed |answered |status )(429|500|502|503|504)\b", RegexOptions.Compiled);

    /// <summary>How long to wait after a daily cap before trying again.</summary>
    public static readonly TimeSpan DailyLimitWait = TimeSpan.FromHours(1);
}
