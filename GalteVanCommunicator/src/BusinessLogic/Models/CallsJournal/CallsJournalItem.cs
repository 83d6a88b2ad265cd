/*
 * Journal entry for a past call, deserialized from JSON. Several properties map to snake_case
 * names, and the three timestamps go through TicksStringFromFileTimeConverter. IsIncomingCall
 * infers the call's direction for a given user from the participant list.
 */
using System.Text.Json.Serialization;
using GalteVan.Communicator.BusinessLogic.Converters.Json;
using GalteVan.Communicator.BusinessLogic.Models.Calls;

namespace GalteVan.Communicator.BusinessLogic.Models.CallsJournal;

public class CallsJournalItem
{
    public long Id { get; init; }

    public CallsJournalState State { get; init; }

    [JsonPropertyName("close_result")]
    public CallClosedResult CloseResult { get; init; }

    [JsonPropertyName("time_reg")]
    [JsonConverter(typeof(TicksStringFromFileTimeConverter))]
    public DateTime TimeReg { get; init; }

    [JsonPropertyName("time_start")]
    [JsonConverter(typeof(TicksStringFromFileTimeConverter))]
    public DateTime TimeStart { get; init; }

    [JsonPropertyName("time_end")]
    [JsonConverter(typeof(TicksStringFromFileTimeConverter))]
    public DateTime TimeEnd { get; init; }

    [JsonPropertyName("duration_text")]
    public string? DurationText { get; init; }

    public bool Record { get; init; }

    public CallsJournalItemParticipant[]? Parts { get; init; }

    /// <summary>
    /// Outgoing only when the first participant is the current user as a User, or is a
    /// SERVER-module Extended entry with the user's id and no later User entry for that user. Empty
    /// or null Parts, and every other case, count as incoming.
    /// </summary>
    public bool IsIncomingCall(long currentUserId)
    {
        if (Parts?.Any() != true)
            return true;

        CallsJournalItemParticipant first = Parts.First();
        if (first.Type == ParticipantType.User && first.Id == currentUserId)
            return false;

        if (first.Type == ParticipantType.Extended && first.ModuleId == Modules.SERVER && first.Id == currentUserId)
        {
            for (int i = 1; i < Parts.Length; i++)
            {
                if (Parts[i].Type == ParticipantType.User && Parts[i].Id == currentUserId)
                    return true;
            }

            return false;
        }

        return true;
    }
}
