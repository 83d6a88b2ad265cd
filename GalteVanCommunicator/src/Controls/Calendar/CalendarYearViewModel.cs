using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace GalteVan.Communicator.Controls.Calendar;
public class CalendarYearViewModel : INotifyPropertyChanged
{
    private readonly Command<System.DateOnly> m_monthSelectedCommand;
    private readonly Command m_changeViewCommand;
    private System.DateOnly m_selectedDate;
    private System.DateOnly m_viewDate;
    private System.DateOnly m_today;
    private List<CalendarCellViewModel> m_calendarCells;
    private System.DateOnly m_maxDate;
    private System.DateOnly m_minDate;

    public CalendarYearViewModel(System.DateOnly selectedDate, System.DateOnly monthFirstDay, System.DateOnly today,
        Command<DateOnly> monthSelectedCommand, Command changeViewCommand, System.DateOnly minDate, System.DateOnly maxDate)
    {
        m_selectedDate = selectedDate;
        m_viewDate = monthFirstDay;
        m_today = today;
        m_monthSelectedCommand = monthSelectedCommand;
        m_maxDate = maxDate;
        m_minDate = minDate;
        m_changeViewCommand = changeViewCommand;
        NavigationViewModel = new CalendarYearNavigationViewModel(m_viewDate, SetViewDate, m_changeViewCommand, m_maxDate, m_minDate);
        Update();
    }

    public List<CalendarCellViewModel> CalendarCells
    {
        get => m_calendarCells;
        private set
        {
            if (m_calendarCells == value) return;
            m_calendarCells = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalendarCells)));
        }
    }
    public CalendarYearNavigationViewModel NavigationViewModel { get; private init; }
    public System.DateOnly ViewDate => m_viewDate;
    public Command<System.DateOnly> MonthSelectedCommand => m_monthSelectedCommand;

    public void SetViewDate(System.DateOnly date)
    {
        m_viewDate = date;
        Update();
    }

    /// <summary>
    /// Builds up to twelve month cells for the view date's year, keeping only months that contain
    /// a day within the min and max dates. Row is i / 3 and column is i % 3, so April (i = 3)
    /// lands at row 1, column 0 of the 3x4 grid.
    /// </summary>
    private void Update()
    {
        // A default view date has no year to show, so the grid is cleared instead of showing year
        // 1.
        if (m_viewDate == default)
        {
            CalendarCells = new List<CalendarCellViewModel>();
            return;
        }

        var year = new System.DateOnly(m_viewDate.Year, 1, 1);
        var data = new List<CalendarCellViewModel>();

        for (int i = 0; i < 12; i++)
        {
            // The month's first day is compared against the first of minDate's month, so a minDate
            // of March 15 keeps March, and a maxDate of March 15 keeps it too.
            if (year >= new System.DateOnly(m_minDate.Year, m_minDate.Month, 1) && year <= m_maxDate)
            {
                var cellModel = new CalendarCellViewModel(year, BusinessLogic.Helpers.CalendarHelper.GetShortMonth(year.Month),
                    year.Month == m_today.Month && year.Year == m_today.Year,
                    year.Month == m_selectedDate.Month && year.Year == m_selectedDate.Year,
                    true, i / 3, i % 3, MonthSelectedCommand);
                data.Add(cellModel);
            }
            year = year.AddMonths(1);
        }
        CalendarCells = data;
    }

    public event PropertyChangedEventHandler PropertyChanged;
}
