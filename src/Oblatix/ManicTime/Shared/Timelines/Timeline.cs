namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>A timeline as stored in the database: its owner, schema, the fields the admin list shows and its tags.</summary>
public class Timeline
{
    public string TimelineKey { get; set; } = "";
    public int OwnerId { get; set; }
    public TimelineSchema Schema { get; set; } = new(new TimelineType(""));
    public string? DisplayName { get; set; }
    public DateTime UpdatedUtcTime { get; set; }
    public int CurrentChangeId { get; set; }
    public string? Version { get; set; }
    public string? DeviceName { get; set; }
    public List<Tag> Tags { get; set; } = [];

    public bool BelongsToUser(int userId) => OwnerId == userId;

    public string GetDeviceDisplayName() => DeviceName ?? "";
}

public record TimelineSchema(TimelineType Type);

public record TimelineType(string Name);

/// <summary>A tag over a time range; two equal tags are the same tag.</summary>
public record Tag(string Name, DateTime StartTime, DateTime EndTime);
