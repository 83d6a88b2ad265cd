/*
 * Turns one calls-journal record into the values a list row displays: an icon for call direction
 * and outcome, local clock time, duration and a record flag. The constructor copies these fixed
 * fields first. It then asks CallsJournalService for the participant, phone number, title and
 * subtitle. The start-call command redials through CallsService and hands the resulting task to
 * Jobs. Opening the context menu is passed to the callback supplied by the owner, and nothing
 * happens if that callback is null.
 */
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models.CallsJournal;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.Controls.CallsJournal
{
    public class CallsJournalItemViewModel
    {
        private readonly CallsService m_callsService;
        private readonly CallsJournalService m_callsJournalService;
        private readonly Jobs m_jobs;
        private readonly ILogger m_logger;
        private Action<CallsJournalItemViewModel, Point?>? m_openContextMenu;

        public CallsJournalItemViewModel(CallsJournalItem item, long currentUserId,
            Action<CallsJournalItemViewModel, Point?>? openContextMenu, CallsService callsService,
            CallsJournalService callsJournalService, Jobs jobs, ILogger logger)
        {
            m_callsService = callsService;
            m_callsJournalService = callsJournalService;
            m_jobs = jobs;
            m_openContextMenu = openContextMenu;
            m_logger = logger;
            var iconType = GetIconType(item.CloseResult, item.IsIncomingCall(currentUserId));
            
            CallsJournalItem = item;
            Id = item.Id;
            IconType = iconType;
            // The time is converted to the device's local zone and then formatted as 24-hour hours
            // and minutes. For example, a UTC time of 14:05 shows as "16:05" on a UTC+2 device.
            Time = item.TimeReg.ToLocalTime().ToString("HH:mm");
            Duration = item.DurationText;
            HasRecord = item.Record;
            TimeStart = item.TimeReg;
            StartCallCommand = new Command(OnStartCallCommand);
            Initialize(item, currentUserId);
        }

        public long Id { get; }
        public IconType IconType { get; }
        public string Time { get; }
        public string? Title { get; set; }
        public string? SubTitle { get; set; }
        public string? Duration { get; set; }
        public bool HasRecord { get; }
        public DateTime TimeStart { get; }
        public ICommand StartCallCommand { get; }

        public long ParticipantId { get; private set; }
        public IReadOnlyList<long>? ParticipantIds { get; private set; }
        public string? PhoneNumber { get; private set; }
        public bool HasSubtitle => !string.IsNullOrEmpty(SubTitle);

        public CallsJournalItem CallsJournalItem { get; }
        
        public void OpenContextMenu(Point? point)
        {
            m_openContextMenu?.Invoke(this, point);
        }

        private void Initialize(CallsJournalItem call, long currentUserId)
        {
            // Records with a non-positive id or no parts keep null title, subtitle, phone and
            // participant ids, and ParticipantId stays 0. In that case the start-call command does
            // nothing.
            if (call.Id <= 0)
                return;

            if (call.Parts == null || call.Parts.Length == 0)
                return;

            CallsJournalItemInfo callInfo = m_callsJournalService.GetCallsJournalItemInfo(call);
            ParticipantId = callInfo.ParticipantId;
            ParticipantIds = callInfo.ParticipantIds;
            PhoneNumber = callInfo.ParticipantPhone;
            Title = callInfo.Title;
            SubTitle = callInfo.Subtitle;
        }

        /// <summary>
        /// Normal endings give a finished icon. Offline gives a rejected icon in both directions.
        /// The timeout group gives a rejected icon for incoming calls but OutgoingTimeout for
        /// outgoing ones. Any result not listed falls through to an error icon.
        /// </summary>
        private IconType GetIconType(CallClosedResult callClosedResult, bool isIncoming)
        {
            switch (callClosedResult)
            {
                case CallClosedResult.ByUser:
                case CallClosedResult.ConnectionClose:
                case CallClosedResult.Transferred:
                    return isIncoming ? IconType.IncomingFinished : IconType.OutgoingFinished;
                case CallClosedResult.Offline:
                    return isIncoming ? IconType.IncomingRejected : IconType.OutgoingRejected;
                case CallClosedResult.Timeout:
                case CallClosedResult.CalleeReject:
                case CallClosedResult.CallerReject:
                case CallClosedResult.Busy:
                case CallClosedResult.OutboundLimit:
                case CallClosedResult.VoiceMail:
                    return isIncoming ? IconType.IncomingRejected : IconType.OutgoingTimeout;
                default:
                    return isIncoming ? IconType.IncomingError : IconType.OutgoingError;
            }
        }

        /// <summary>
        /// The phone number takes priority over ParticipantId. Both calls are registered under the
        /// same job name, "CallsJournalItemViewModel.StartCallAsync". If there is no phone number
        /// and no positive id, no call starts.
        /// </summary>
        private void OnStartCallCommand()
        {
            if (!string.IsNullOrEmpty(PhoneNumber))
                m_jobs.Add(nameof(CallsJournalItemViewModel) + '.' + nameof(m_callsService.StartCallAsync), m_callsService.StartCallAsync(PhoneNumber));
            else if (ParticipantId > 0)
                m_jobs.Add(nameof(CallsJournalItemViewModel) + '.' + nameof(m_callsService.StartCallAsync), m_callsService.StartCallAsync(new[] { ParticipantId }));
        }

        public override string ToString()
        {
            return $"{Id},{Time}, {Title}, {SubTitle}";
        }
    }
}
