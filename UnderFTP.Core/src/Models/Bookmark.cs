/*
 * Saves a named path, either local or remote, with an optional site Id, a generated Id and a UTC
 * creation time.
 */
namespace UnderFTP.Core.Models;

public sealed class Bookmark
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public required string Name { get; set; }

    public required string Path { get; set; }

    public bool IsLocal { get; set; }

    public Guid? SiteId { get; set; }

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
