/*
 * Overrides the base navigation model so that each step moves the view date by one month and the
 * label reads as a short month name plus the year.
 */
using System;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Helpers;

namespace GalteVan.Communicator.Controls.Calendar
{
  public class CalendarMonthNavigationViewModel : CalendarNavigationViewModel
  {
    public CalendarMonthNavigationViewModel(DateOnly dateOnly, System.Action<DateOnly> viewDateChanged, Command changeViewCommand, DateOnly maxDate, DateOnly minDate)
      : base(dateOnly, viewDateChanged, changeViewCommand, maxDate, minDate)
    {
    }

    /// <summary>
    /// AddMonths clamps the day, so January 31 becomes the last day of February.
    /// </summary>
    protected override DateOnly GetNextValue() => m_viewDate.AddMonths(1);

    protected override DateOnly GetPreviousValue() => m_viewDate.AddMonths(-1);

    protected override string GetViewDateString() => $"{CalendarHelper.GetShortMonth(m_viewDate.Month)} {m_viewDate.Year}";
  }
}
