namespace HamClock.Core.Activity;

/// <summary>Pojedynczy element kanału RSS (np. SOTAwatch).</summary>
public sealed record RssItem(string Title, string Link, string Description, DateTime? PublishedUtc);
