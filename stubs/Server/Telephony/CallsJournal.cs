// Stand-in server: the calls journal, an entry per gateway call kept in memory, in the JSON that the app's
// CallsJournalItem reads (telephony/api/journal/list).
using System.Globalization;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Server.Telephony;

/// <summary>One ended call: how it ended, when it was made, answered and ended, and who took part (the caller first).</summary>
internal sealed record JournalEntry(long CallId, EnTelephonyCloseResult CloseResult, DateTime RegisteredAt, DateTime? StartedAt,
    DateTime EndedAt, SeedUser[] Users);

/// <summary>The gateway's calls, listed per user as the app's CallsJournalItem reads them.</summary>
internal sealed class CallsJournal
{
    // The app's CallsJournalState.Unknown (its only state) and ParticipantType.User.
    private const int StateUnknown = 0, ParticipantTypeUser = 1;

    private readonly List<JournalEntry> m_entries = [];

    public JournalEntry Add(long callId, EnTelephonyCloseResult closeResult, DateTime registeredAt, DateTime? startedAt, IEnumerable<SeedUser> users)
    {
        var entry = new JournalEntry(callId, closeResult, registeredAt, startedAt, DateTime.UtcNow, users.ToArray());
        lock (m_entries)
            m_entries.Add(entry);
        return entry;
    }

    /// <summary>
    /// The user's calls, newest first, at most count (0: all), made between the file times from and to (0: unbounded),
    /// with another participant whose name or number holds the keyword.
    /// </summary>
    public List<Dictionary<string, object?>> List(long userId, int count, string? keyword, long from, long to)
    {
        lock (m_entries)
        {
            return m_entries
                .Where(e => e.Users.Any(u => u.Id == userId)
                    && (from <= 0 || e.RegisteredAt.ToFileTimeUtc() >= from) && (to <= 0 || e.RegisteredAt.ToFileTimeUtc() <= to)
                    && (string.IsNullOrEmpty(keyword) || e.Users.Any(u => u.Id != userId
                        && (u.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase) || u.Phone.Contains(keyword)))))
                .OrderByDescending(e => e.RegisteredAt)
                .Take(count > 0 ? count : int.MaxValue)
                .Select(Json)
                .ToList();
        }
    }

    private static Dictionary<string, object?> Json(JournalEntry entry)
    {
        var duration = entry.StartedAt == null ? TimeSpan.Zero : entry.EndedAt - entry.StartedAt.Value;
        return new()
        {
            ["id"] = entry.CallId, ["state"] = StateUnknown, ["close_result"] = (int)JournalCloseResult(entry.CloseResult),
            ["time_reg"] = FileTime(entry.RegisteredAt), ["time_start"] = FileTime(entry.StartedAt), ["time_end"] = FileTime(entry.EndedAt),
            ["duration_text"] = duration.ToString(duration.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss", CultureInfo.InvariantCulture),
            ["record"] = false,
            ["parts"] = entry.Users.Select(u => new Dictionary<string, object?>
            {
                ["type"] = ParticipantTypeUser, ["number"] = u.Phone, ["module_id"] = 0, ["id"] = u.Id, ["name"] = u.Name
            }).ToArray()
        };
    }

    /// <summary>The app's CallClosedResult has 002's values but no Decline or Cancel: those are the callee's and the caller's reject.</summary>
    private static EnTelephonyCloseResult JournalCloseResult(EnTelephonyCloseResult closeResult) => closeResult switch
    {
        EnTelephonyCloseResult.Decline => EnTelephonyCloseResult.CalleeReject,
        EnTelephonyCloseResult.Cancel => EnTelephonyCloseResult.CallerReject,
        _ => closeResult
    };

    /// <summary>A time as the app's TicksStringFromFileTimeConverter reads it: the UTC file time as a string, "0" for none.</summary>
    private static string FileTime(DateTime? time) => (time?.ToFileTimeUtc() ?? 0).ToString(CultureInfo.InvariantCulture);
}
