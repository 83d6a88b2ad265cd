/*
 * Builds a grid of twelve year cells for a calendar, starting one year before the view date's
 * year, and publishes it through CalendarCells with change notification. The constructor stores
 * the dates and commands, creates the navigation view model with SetViewDate as a callback, then
 * runs Update. Each later SetViewDate call rebuilds the grid. Years outside the range from the min
 * date's year to the max date's year get no cell.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Maui.Controls;

namespace GalteVan.Communicator.Controls.Calendar;

public class CalendarYearsRangeViewModel : INotifyPropertyChanged
{
    #region Member variables

    readonly Command<DateOnly> m_monthSelectedCommand;
    readonly Command m_changeViewCommand;
    DateOnly m_selectedDate;
    DateOnly m_viewDate;
    DateOnly m_today;
    List<CalendarCellViewModel> m_calendarCells;
    DateOnly m_maxDate;
    DateOnly m_minDate;

    #endregion Member variables


    #region ctor

    public CalendarYearsRangeViewModel(DateOnly selectedDate, DateOnly monthFirstDay, DateOnly today, Command<DateOnly> monthSelectedCommand, Command changeViewCommand, DateOnly minDate, DateOnly maxDate)
    {
        m_selectedDate = selectedDate;
        m_viewDate = monthFirstDay;
        m_today = today;
        m_monthSelectedCommand = monthSelectedCommand;
        m_maxDate = maxDate;
        m_minDate = minDate;
        m_changeViewCommand = changeViewCommand;

        // Navigation reports a new view date through SetViewDate, which rebuilds this grid.
        NavigationViewModel = new CalendarYearsRangeNavigationViewModel(m_viewDate, SetViewDate, m_changeViewCommand,m_maxDate,m_minDate);

        Update();
    }

    #endregion ctor


    #region Event

    public event PropertyChangedEventHandler PropertyChanged;

    #endregion Event


    #region Properties

    public List<CalendarCellViewModel> CalendarCells
    {
        get => m_calendarCells;
        private set
        {
            // The comparison is by reference, so assigning the same list instance raises no
            // notification.
            if (m_calendarCells != value)
            {
                m_calendarCells = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalendarCells)));
            }
        }
    }

    public CalendarYearsRangeNavigationViewModel NavigationViewModel { get; private init; }

    public Command<DateOnly> MonthSelectedCommand => m_monthSelectedCommand;

    #endregion Properties


    #region Methods

    public void SetViewDate(DateOnly date)
    {
        m_viewDate = date;
        Update();
    }

    void Update()
    {
        // A default view date is in year 1, where Year-1 would be 0 and the DateOnly constructor
        // would throw, so an empty grid is published instead.
        if (m_viewDate == default) 
        {
            CalendarCells = new List<CalendarCellViewModel>();
            return;
        }



        // Example: a view date of 2024-05-01 gives cells for 2023 through 2034.
        var dt = new DateOnly(m_viewDate.Year-1, 1, 1);

        var cells = new List<CalendarCellViewModel>();
        for (int i = 0; i < 12; i++)
        {

            // Years outside the years of the min and max dates get no cell,
            // leaving that grid slot empty.
            if (dt.Year >= m_minDate.Year && dt.Year <= m_maxDate.Year)
            {
                // Cells form 3 rows of 4: i / 4 is the row and i % 4 the column, so i=5 goes to
                // row 1, column 1. Today and selection are matched by year only, and the first and
                // last cells get false for the fifth argument.
                cells.Add(new CalendarCellViewModel(dt, dt.Year.ToString(), dt.Year == m_today.Year,
                    dt.Year == m_selectedDate.Year, i == 0 || i == 11 ? false : true,
                    i / 4, i % 4, MonthSelectedCommand));
            }

            dt = dt.AddYears(1);
        }

        // Update always assigns a new list, so it always raises PropertyChanged.
        CalendarCells = cells;
    }

    #endregion Methods
}
