/*
 * Fetches call-journal entries through the HTTP client and raises events when new calls are loaded
 * or when the journal's last-view time changes. It also picks out missed incoming calls and builds
 * display info for one entry. The last-view time kept by the settings service links two methods:
 * UpdateLastViewTime writes it and FilterMissedCalls reads it, so calls registered before the
 * latest view stop counting as missed. The user service supplies the current user id, which is
 * used to decide call direction and to leave the user out of the display text. Errors in loading,
 * filtering and updating are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.CallsJournal;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.NetworkClients;

namespace GalteVan.Communicator.BusinessLogic.Services
{
    public class CallsJournalService
    {

        /// <summary>
        /// Maximum number of entries LoadNewCallsAsync asks for in one request.
        /// </summary>
        public const int CALLS_COUNT_IN_REQUEST = 40;

        private readonly ApplicationTokens m_applicationTokens;

        private readonly ILogger m_logger;

        private readonly GalteVanHttpClient m_galteVanHttpClient;
        private readonly SettingsService m_settingsService;
        private readonly UserService m_userService;

        public CallsJournalService(ApplicationTokens applicationTokens, ILogger<CallsJournalService> logger, SettingsService settingsService, UserService userService, GalteVanHttpClient galteVanHttpClient)
        {
            m_applicationTokens = applicationTokens;
            m_logger = logger;
            m_settingsService = settingsService;
            m_userService= userService;
            m_galteVanHttpClient = galteVanHttpClient;
        }



        public event Action<CallsJournalItem[]>? CallsUpdated;
        public event Action<DateTime>? LastViewTimeUpdated;

        public async Task<ActionResult<CallsJournalItem[]>> GetCallsAsync(DateTime from, DateTime to, int count, string? keyword = null)
        {
            // Cancellation comes from m_applicationTokens.Stopping, not from the caller, so there
            // is no way to cancel a single request.
            return await m_galteVanHttpClient.GetCallsJournalItemsAsync(from, to, count, keyword, m_applicationTokens.Stopping).ConfigureAwait(false);
        }

        public async Task LoadNewCallsAsync()
        {
            try
            {
                // DateTime.MinValue sets no lower time bound and the current local time is the
                // upper bound. A failed result raises no event, and exceptions thrown by
                // subscribers are caught and logged here too.
                var result = await GetCallsAsync(DateTime.MinValue, DateTime.Now, CALLS_COUNT_IN_REQUEST).ConfigureAwait(false);
                if (result.IsSuccess)
                {
                    CallsUpdated?.Invoke(result.Result);
                }
            }
            catch (Exception e)
            {
                m_logger?.LogError(e, "Error triggering CallsUpdated");
            }
        }

        /// <summary>
        /// A call counts as missed only if it is incoming for the current user, closed with one of
        /// the listed results, and registered after the stored last-view time converted to UTC. If
        /// anything throws, an empty array is returned, so callers see zero missed calls instead of
        /// an error.
        /// </summary>
        public IReadOnlyList<CallsJournalItem> FilterMissedCalls(IReadOnlyList<CallsJournalItem> callsJournalItems)
        {
            try
            {
                // Filter for missed calls
                var missedCalls = callsJournalItems
                    .Where(i => i.IsIncomingCall(m_userService.CurrentUserId) && // Only incoming calls
                        (i.CloseResult is CallClosedResult.CalleeReject or CallClosedResult.CallerReject or CallClosedResult.Busy or
                         CallClosedResult.Timeout or CallClosedResult.OutboundLimit or CallClosedResult.Offline or
                         CallClosedResult.VoiceMail)
                    )
                    .Where(i => i.TimeReg > m_settingsService.ApplicationSettings.LastCallsJournalViewTime.ToUniversalTime())
                    .ToArray();

                return missedCalls;
            }
            catch (Exception e)
            {
                m_logger?.LogError(e, "Error filtering missed calls");
                return Array.Empty<CallsJournalItem>();
            }
        }

        public void UpdateLastViewTime()
        {
            try
            {
                // Stored as local time; FilterMissedCalls converts it with ToUniversalTime before
                // comparing.
                var lastViewTime = DateTime.Now;
                // Nested record with-expressions build a copy of the settings that differs only in
                // the view time.
                m_settingsService.UpdateCommonSettings(setting => setting with
                {
                    Application = setting.Application with
                    {
                        LastCallsJournalViewTime = lastViewTime
                    }
                });
                // Raised only after the settings update succeeds; if the update throws,
                // subscribers are not notified.
                LastViewTimeUpdated?.Invoke(lastViewTime);
            }
            catch (Exception e)
            {
                m_logger?.LogError(e, "Error updating last view time in CallsJournalService");
            }
        }

        /// <summary>
        /// Walks the participants in order. The first shown participant becomes the title and later
        /// ones go into the subtitle. ParticipantId is set only when that first participant is a
        /// user, while ParticipantIds collects every shown user.
        /// </summary>
        public CallsJournalItemInfo GetCallsJournalItemInfo(CallsJournalItem call)
        {
            string title = null;
            string subtitle = null;
            long participantId = 0;
            string participantPhone = null;

            var subtitleList = new List<string>();
            bool addAll = false;
            var participantIdsList = new List<long>();
            foreach (var participant in call.Parts)
            {
                // Recorders, players and the current user are skipped, and so are receptionists on
                // incoming calls.
                if (participant.Type != ParticipantType.Recorder &&
                    participant.Type != ParticipantType.Player &&
                    (participant.Type != ParticipantType.User || participant.Id != m_userService.CurrentUserId) &&
                    (participant.Type != ParticipantType.Receptionist || !call.IsIncomingCall(m_userService.CurrentUserId)) // for outgoing calls with receptionist
                )
                {
                    if (string.IsNullOrEmpty(title))
                    {
                        // A non-user with both a name and a number gets the name as title. The
                        // number goes into the subtitle, except for receptionists.
                        if (participant.Type != ParticipantType.User && !string.IsNullOrEmpty(participant.Name) && !string.IsNullOrEmpty(participant.Number)) // external and internal callers from other type (country and region code stands as name)
                        {
                            title = participant.Name;
                            if (participant.Type != ParticipantType.Receptionist)
                            {
                                subtitleList.Add(participant.Number);
                                participantPhone = participant.Number;
                            }
                        }
                        else
                        {
                            if (participant.Type == ParticipantType.User)
                            {
                                participantId = participant.Id;
                            }
                            else if (!string.IsNullOrEmpty(participant.Number))
                            {
                                participantPhone = participant.Number;
                            }

                            // If this returns null, the title stays empty, so the next shown
                            // participant is treated as the first one.
                            title = GetParticipantTitle(participant);
                        }
                    }
                    else
                    {
                        // On the second shown participant, a lone pending number is moved into the
                        // title. For example, title "A" with subtitle ["123"] becomes title "A /
                        // 123", and the subtitle then holds the next participant. addAll makes
                        // sure this happens only once.
                        if (!addAll && subtitleList.Count == 1)
                        {
                            title = $"{title} / {subtitleList[0]}";
                            subtitleList.Clear();
                        }

                        addAll = true;
                        subtitleList.Add(GetParticipantTitle(participant));
                    }

                    if (participant.Type == ParticipantType.User)
                    {
                        participantIdsList.Add(participant.Id);
                    }
                }
            }

            // Null or empty entries and duplicates are dropped before joining.
            subtitle = string.Join(", ", subtitleList.Where(s => !string.IsNullOrEmpty(s)).Distinct());

            var result = new CallsJournalItemInfo
            {
                Title = title,
                ParticipantPhone = participantPhone,
                Subtitle = subtitle,
                ParticipantId = participantId,
                ParticipantIds = participantIdsList
            };

            return result;
        }

        /// <summary>
        /// Users show their name, or their number if there is no name. Other types show "Name /
        /// Number" when both are present. Returns null when neither is present.
        /// </summary>
        private string GetParticipantTitle(CallsJournalItemParticipant participant)
        {
            if (participant.Type == ParticipantType.User)
            {
                if (!string.IsNullOrEmpty(participant.Name))
                {
                    return participant.Name;
                }

                if (!string.IsNullOrEmpty(participant.Number))
                {
                    return participant.Number;
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(participant.Name))
                {
                    if (!string.IsNullOrEmpty(participant.Number))
                    {
                        return $"{participant.Name} / {participant.Number}";
                    }
                    return participant.Name;
                }

                if (!string.IsNullOrEmpty(participant.Number))
                {
                    return participant.Number;
                }
            }

            return null;
        }
    }
}
