/*
 * Builds the day grid for one calendar month and republishes it whenever the shown month or the
 * selected day changes. The constructor stores the dates and commands, creates the navigation view
 * model with SetViewDate as its callback, and then calls Update. Update walks 42 days starting
 * from the Sunday on or before the view date. It keeps only the days within the min and max range
 * and assigns them as a new list, which raises PropertyChanged.
 */
using System.ComponentModel;
using Microsoft.Maui.Controls;

namespace GalteVan.Communicator.Controls.Calendar;

public class CalendarMonthViewModel : INotifyPropertyChanged
{
    public CalendarMonthViewModel(DateOnly selectedDate, DateOnly monthFirstDay, DateOnly today, Command<DateOnly> daySelectedCommand, Command changeViewCommand, DateOnly minDate, DateOnly maxDate)
    {
        m_selectedDate = selectedDate;
        m_viewDate = monthFirstDay;
        m_today = today;
        DaySelectedCommand = daySelectedCommand;

        m_maxDate = maxDate;
        m_minDate = minDate;

        m_changeViewCommand = changeViewCommand;

        // This must be created before Update runs, because Update pushes the view date back into
        // it.
        NavigationViewModel = new CalendarMonthNavigationViewModel(m_viewDate, SetViewDate, m_changeViewCommand, m_maxDate, m_minDate);
        Update();
    }

    public void SetViewDate(DateOnly date)
    {
        m_viewDate = date;
        Update();
    }

    public void SetSelectedDate(DateOnly selectedDate)
    {
        m_selectedDate = selectedDate;
        Update();
    }

    private void Update()
    {
        // A default date yields an empty grid and leaves navigation untouched.
        if (m_viewDate == default)
        {
            CalendarCells = [];
            return;
        }

        NavigationViewModel.SetViewDate(m_viewDate);

        int firstWeekDay = GetWeekDayNumber(m_viewDate.DayOfWeek);
        
        // For example, if the view date falls on a Wednesday, firstWeekDay is 3 and the grid
        // starts three days earlier, on Sunday.
        DateOnly currentDate = m_viewDate.AddDays(-firstWeekDay);
        List<CalendarCellViewModel> cellModels = [];

        // There are six rows of seven cells; for i = 15 the cell goes in row 2, column 1.
        for (int i = 0; i < 42; i++)
        {
            // Days outside the range are skipped, so fewer than 42 cells can result, but the
            // remaining cells keep their grid positions.
            if (currentDate >= m_minDate && currentDate <= m_maxDate)
            {
                cellModels.Add(new CalendarCellViewModel(
                    currentDate,
                    currentDate.Day.ToString(),
                    currentDate == m_today,
                    currentDate == m_selectedDate,
                    currentDate.Month == m_viewDate.Month,
                    i / 7,
                    i % 7,
                    DaySelectedCommand));
            }

            currentDate = currentDate.AddDays(1);
        }

        CalendarCells = cellModels;
    }

    /// <summary>
    /// Gives Sunday-first column indexes that match the columns in m_dayTitles.
    /// </summary>
    private int GetWeekDayNumber(DayOfWeek dayOfWeek)
    {
        return dayOfWeek switch
        {
            DayOfWeek.Sunday => 0,
            DayOfWeek.Monday => 1,
            DayOfWeek.Tuesday => 2,
            DayOfWeek.Wednesday => 3,
            DayOfWeek.Thursday => 4,
            DayOfWeek.Friday => 5,
            DayOfWeek.Saturday => 6,
            _ => 0
        };
    }

    private readonly Command m_changeViewCommand;

    private readonly DateOnly m_maxDate;
    private readonly DateOnly m_minDate;

    private DateOnly m_selectedDate;
    private DateOnly m_viewDate;
    private DateOnly m_today;

    private List<CalendarCellViewModel> m_calendarCells;

    private static readonly DayTitle[] m_dayTitles =
    [
        new(0, "Sun"),
        new(1, "Mon"),
        new(2, "Tue"),
        new(3, "Wed"),
        new(4, "Thu"),
        new(5, "Fri"),
        new(6, "Sat")
    ];

    public List<CalendarCellViewModel> CalendarCells
    {
        get => m_calendarCells;
        private set
        {
            // Update always assigns a new list, so this reference check lets every update notify.
            if (m_calendarCells != value)
            {
                m_calendarCells = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalendarCells)));
            }
        }
    }

    public CalendarMonthNavigationViewModel NavigationViewModel { get; private init; }

    public DateOnly ViewDate => m_viewDate;

    public DayTitle[] DayTitles => m_dayTitles;

    public Command<DateOnly> DaySelectedCommand { get; private init; }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public record DayTitle(int Column, string Text);
