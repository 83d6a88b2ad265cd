/*
 * Describes one event entry: Tid, date, module and record ids, display fields such as title, url,
 * icon and color, and boolean state and role flags. No property carries a JSON attribute, so each
 * binds by its C# name under the serializer options in use, and Date uses default DateTime
 * handling.
 */
using System.Text.Json.Serialization;
using GalteVan.Communicator.BusinessLogic.Converters.Json;

namespace GalteVan.Communicator.BusinessLogic.Models.Events;

public class EventItem
{
    public long Tid { get; init; }
    public DateTime Date { get; init; }
    public int ModuleId { get; init; }
    public long RecordId { get; init; }
    public bool IsDeleted { get; init; }

    public EventIcon Icon { get; init; }
    public string Title { get; init; }
    public string Url { get; init; }
    public string Status { get; init; }
    public bool IsFavorite { get; init; }
    public bool IsTimeout { get; init; }
    public bool IsClosed { get; init; }
    public bool IsUnimportant { get; init; }
    public bool IsPriority { get; init; }

    public bool IsAuthor { get; init; }
    public bool IsResponsible { get; init; }
    public bool IsAssignPersonal { get; init; }
    public string Color { get; init; }
}
