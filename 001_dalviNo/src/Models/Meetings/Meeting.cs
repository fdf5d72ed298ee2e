/*
 * Holds one meeting's subject, start and end times, start and join URLs and password, and
 * normalises the times when the full constructor is used. Equality and the hash both use only
 * subject, dates and join URL. FormattedStartDate turns the start into display text with a today
 * or tomorrow prefix. Two small result types pair a CommResults value with a flag.
 */
using dalviNo.Models.Communication;

namespace dalviNo.Models.Meetings;

public class Meeting
{
    public string? Subject { get; set; } = string.Empty;
    public DateTime StartDate { get; set; } = DateTime.MinValue;
    public DateTime EndDate { get; set; } = DateTime.MinValue;
    public string? StartUrl { get; set; } = string.Empty;
    public string? JoinUrl { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;

    public Meeting()
    {
    }

    public Meeting(string subject, DateTime startDate, DateTime endDate, string startUrl, bool isAllDay, string joinUrl, string password)
    {
        Subject = subject;

        // All-day dates are only relabelled as UTC and keep their clock value. Timed dates are
        // converted to local time, so a 14:00 UTC start in a UTC+2 zone becomes 16:00.
        if (isAllDay)
        {
            // DateTime.MinValue has to stay DateTime.MinValue if isAllDay
            StartDate = startDate == DateTime.MinValue ? startDate : DateTime.SpecifyKind(startDate, DateTimeKind.Utc);
            EndDate = endDate == DateTime.MinValue ? endDate : DateTime.SpecifyKind(endDate, DateTimeKind.Utc);
        }
        else
        {
            // The MinValue checks leave an unset timed date unchanged as well, so callers can
            // still compare it against DateTime.MinValue.
            StartDate = startDate == DateTime.MinValue ? startDate : startDate.ToLocalTime();
            EndDate = endDate == DateTime.MinValue ? endDate : endDate.ToLocalTime();
        }

        JoinUrl = joinUrl;
        StartUrl = startUrl;
        Password = password;
    }

    public override string? ToString()
    {
        return $"{Subject} (Start: {StartDate}, End: {EndDate}, URL: {JoinUrl})";
    }

    /// <summary>
    /// StartUrl and Password take no part in equality. GetHashCode combines the same four fields,
    /// so equal meetings hash alike.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is not Meeting other)
            return false;
        return Subject == other.Subject && StartDate == other.StartDate &&
               EndDate == other.EndDate && JoinUrl == other.JoinUrl;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Subject, StartDate, EndDate, JoinUrl);
    }

    /// <summary>
    /// ReferenceEquals covers both the same-instance case and the both-null case. The null checks
    /// that follow keep Equals from being called on a null operand.
    /// </summary>
    public static bool operator ==(Meeting? left, Meeting? right)
    {
        if (ReferenceEquals(left, right))
            return true;
        if (left is null)
            return false;
        if (right is null)
            return false;

        return left.Equals(right);
    }

    public static bool operator !=(Meeting? left, Meeting? right)
    {
        return !(left == right);
    }

    public string FormattedStartDate
    {
        get
        {
            var today = Properties.Resources.zoom__meeting_item__today;
            var tomorrow = Properties.Resources.zoom__meeting_item__tomorrow;

            // Only the calendar day is compared, so a start at 23:59 today still gets the today
            // prefix. A start on any other day, or an empty or missing resource string, falls
            // through to the full "f" format.
            var datePrefix = StartDate.Date == DateTime.Today ? today :
                StartDate.Date == DateTime.Today.AddDays(1) ? tomorrow : string.Empty;

            if (!string.IsNullOrEmpty(datePrefix))
            {
                return $"{datePrefix} {StartDate:t}";
            }

            return StartDate.ToString("f");
        }
    }
}

public class MeetingActiveResult
{
    public bool Result { get; set; }
    public CommResults CommResult { get; set; }

    public MeetingActiveResult(bool result, CommResults commResult)
    {
        Result = result;
        CommResult = commResult;
    }
}

public class MeetingCloseInfo
{
    public CommResults CommResult { get; }
    public bool ClosedByApp { get; }

    public MeetingCloseInfo()
    {
    }

    /// <summary>
    /// The parameterless constructor leaves both values at their type defaults, while this one
    /// defaults to NoError and not closed by the app.
    /// </summary>
    public MeetingCloseInfo(CommResults commResult = CommResults.NoError, bool closedByApp = false)
    {
        CommResult = commResult;
        ClosedByApp = closedByApp;
    }
}
