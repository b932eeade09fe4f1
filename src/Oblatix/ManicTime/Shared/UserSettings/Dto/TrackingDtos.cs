namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

public class TrackingScheduleDto
{
    public Day[]? Days { get; set; }
}

/// <summary>When tracking is enabled on one day of the week (0 is Sunday).</summary>
public class Day
{
    public Day()
    {
    }

    public Day(int dayOfWeek, TrackingEnabledDto[] enabled)
    {
        DayOfWeek = dayOfWeek;
        Enabled = enabled;
    }

    public int DayOfWeek { get; set; }
    public TrackingEnabledDto[] Enabled { get; set; } = [];
}

public class TrackingEnabledDto
{
    public TrackingEnabledDto()
    {
    }

    public TrackingEnabledDto(string from, string to)
    {
        From = from;
        To = to;
    }

    public string? From { get; set; }
    public string? To { get; set; }
}

/// <summary>Only the listed (whitelist) or all but the listed (blacklist) processes and web sites are tracked.</summary>
public class TrackingListsDto
{
    public bool IncludeChildProcesses { get; set; }
    public string[]? ProcessWhitelist { get; set; }
    public string[]? ProcessBlacklist { get; set; }
    public string[]? WebsiteWhitelist { get; set; }
    public string[]? WebsiteBlacklist { get; set; }
}
