/*
 * Holds one day of the calls journal. It is an observable collection of call item view models that
 * also carries the day, its display title and the command for opening the calendar. Items and the
 * synchronization root are passed straight to the base collection.
 */
using System;
using System.Collections.Generic;
using GalteVan.Communicator.Behaviors;
using GalteVan.Communicator.Controls.Primitives.RangeObservable;

namespace GalteVan.Communicator.Controls.CallsJournal;

public class CallsJournalGroupViewModel : RangeObservableCollection<CallsJournalItemViewModel>
{
    public CallsJournalGroupViewModel(DateOnly date, IEnumerable<CallsJournalItemViewModel> items, object synchronizationRoot, Command<ClickWithPositionArgument> openCalendarCommand) :
        base(items, synchronizationRoot)
    {
        Date = date;
        // The title is fixed at construction as a two-digit day and month and a four-digit year,
        // separated by dots.
        Title = date.ToString("dd.MM.yyyy");
        OpenCalendarCommand = openCalendarCommand;
    }

    public string Title
    {
        get;
        private init;
    }

    public DateOnly Date
    {
        get;
        private init;
    }

    public Command<ClickWithPositionArgument> OpenCalendarCommand
    {
        get;
        private init;
    }

    /// <summary>
    /// Returning Title makes the group render as its date text wherever it is converted to a
    /// string.
    /// </summary>
    public override string ToString()
    {
        return Title;
    }
}
