/*
 * Holds the chat journal items for one calendar day in an observable collection that supports
 * range updates and shares a caller-supplied synchronization root. It also carries the day's
 * display title and a command for opening the calendar.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.Behaviors;
using GalteVan.Communicator.Controls.Primitives.RangeObservable;

namespace GalteVan.Communicator.Controls.Chats;

public class ChatJournalGroupViewModel : RangeObservableCollection<ChatJournalItemViewModel>
{
    #region Constructors

    public ChatJournalGroupViewModel(DateOnly date, IEnumerable<ChatJournalItemViewModel> items, object synchronizationRoot, Command<ClickWithPositionArgument> openCalendarCommand) : base(items, synchronizationRoot)
    {
      Date = date;
      // The custom format pads day and month, so day 5 of month 3 becomes "05.03." followed by the
      // four-digit year.
      Title = date.ToString("dd.MM.yyyy");
      OpenCalendarCommand = openCalendarCommand;
    }

    #endregion

    #region Properties

    public string Title { get; private init; }

    public DateOnly Date { get; private init; }

    public Command<ClickWithPositionArgument> OpenCalendarCommand { get; private init; } 

    #endregion
}
