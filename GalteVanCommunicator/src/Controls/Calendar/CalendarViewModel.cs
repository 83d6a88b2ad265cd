/*
 * Drives a calendar through three child view models, for month, year and ten-year paging, and each
 * switch clears two of them and creates the third. The selected date, the view date and today live
 * here and are passed into each child as it is created. Later view-date changes are pushed to
 * whichever children exist. Picks of a day, month or year come back through the commands handed to
 * the children, and a picked day is finally forwarded to the command the host sets through
 * SetDateSelectedCommand.
 */
using System.ComponentModel;

namespace GalteVan.Communicator.Controls.Calendar
{
    public class CalendarViewModel : INotifyPropertyChanged
    {
        private DateOnly m_minDate;
        private DateOnly m_viewDate;
        private DateOnly m_selectedDate;
        private DateOnly m_today;
        private Command<DateOnly> m_dateSelectedParentCommand;
        private Command<DateOnly> m_monthSelectedCommand;
        private Command<DateOnly> m_yearSelectedCommand;
        private CalendarMonthViewModel m_calendarMonthViewModel;
        private CalendarYearViewModel m_calendarYearViewModel;
        private CalendarYearsRangeViewModel m_calendarYearsRangeViewModel;

        /// <summary>
        /// Order matters: setting SelectedDate snaps ViewDate to its month while no child exists
        /// yet, and the commands are created before the month child because it receives two of
        /// them; building it earlier would pass nulls.
        /// </summary>
        public CalendarViewModel()
        {
            m_today = DateOnly.FromDateTime(DateTime.Now);
            SelectedDate = Today;
            m_minDate = new DateOnly(2000, 1, 1);

            DaySelectedCommand = new Command<DateOnly>(OnDaySelectedCommand);
            m_monthSelectedCommand = new Command<DateOnly>(OnMonthSelectedCommand);
            m_yearSelectedCommand = new Command<DateOnly>(OnYearSelectedCommand);
            ChangeToYearViewCommand = new Command(OnChangeToYearViewCommand);
            ChangeToYearsRangeViewCommand = new Command(OnChangeToYearsRangeViewCommand);

            CalendarMonthViewModel = CreateCalendarMonthViewModel();
        }

        public DateOnly Today
        {
            get => m_today;
            set
            {
                if (m_today != value)
                {
                    m_today = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Today)));
                }
            }
        }

        public DateOnly SelectedDate
        {
            get => m_selectedDate;
            set
            {
                if (m_selectedDate != value)
                {
                    m_selectedDate = value;

                    // The view date is always the first of the selected month, so a selection on
                    // the 17th of March gives the 1st of March; an unchanged selection leaves the
                    // view date alone.
                    ViewDate = new DateOnly(m_selectedDate.Year, m_selectedDate.Month, 1);

                    CalendarMonthViewModel?.SetSelectedDate(m_selectedDate);
                }
            }
        }

        public DateOnly ViewDate
        {
            get => m_viewDate;
            set
            {
                if (m_viewDate != value)
                {
                    m_viewDate = value;

                    // Only non-null children receive the date, so the switching handlers clear the
                    // children they drop before changing it.
                    CalendarMonthViewModel?.SetViewDate(m_viewDate);
                    CalendarYearViewModel?.SetViewDate(m_viewDate);
                    CalendarYearsRangeViewModel?.SetViewDate(m_viewDate);
                }
            }
        }

        public CalendarMonthViewModel CalendarMonthViewModel
        {
            get => m_calendarMonthViewModel;
            set
            {
                if (m_calendarMonthViewModel != value)
                {
                    m_calendarMonthViewModel = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalendarMonthViewModel)));
                }
            }
        }

        public CalendarYearViewModel CalendarYearViewModel
        {
            get => m_calendarYearViewModel;
            set
            {
                if (m_calendarYearViewModel != value)
                {
                    m_calendarYearViewModel = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalendarYearViewModel)));
                }
            }
        }

        public CalendarYearsRangeViewModel CalendarYearsRangeViewModel
        {
            get => m_calendarYearsRangeViewModel;
            set
            {
                if (m_calendarYearsRangeViewModel != value)
                {
                    m_calendarYearsRangeViewModel = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalendarYearsRangeViewModel)));
                }
            }
        }

        public Command ChangeToYearViewCommand { get; private init; }

        public Command ChangeToYearsRangeViewCommand { get; private init; }

        public Command<DateOnly> DaySelectedCommand { get; private init; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stored for OnDaySelectedCommand; null is allowed and just skips the notification.
        /// </summary>
        public void SetDateSelectedCommand(Command<DateOnly> command)
        {
            m_dateSelectedParentCommand = command;
        }

        private void OnDaySelectedCommand(DateOnly selectedDate)
        {
            // If the same day is picked again the setter does nothing, but the month child is
            // still rebuilt and the host command still runs.
            SelectedDate = selectedDate;

            CalendarYearsRangeViewModel = null;
            CalendarYearViewModel = null;

            CalendarMonthViewModel = CreateCalendarMonthViewModel();

            m_dateSelectedParentCommand?.Execute(selectedDate);
        }

        private CalendarMonthViewModel CreateCalendarMonthViewModel()
        {
            return new CalendarMonthViewModel(SelectedDate, ViewDate, Today, DaySelectedCommand, this.ChangeToYearViewCommand, m_minDate, Today);
        }

        private CalendarYearViewModel CreateCalendarYearViewModel()
        {
            return new CalendarYearViewModel(SelectedDate, ViewDate, Today, m_monthSelectedCommand, this.ChangeToYearsRangeViewCommand, m_minDate, Today);
        }

        private CalendarYearsRangeViewModel CreateCalendarYearsRangeViewModel()
        {
            // Rounds down to the start of the decade, so a view year of 2024 becomes 2024 - 4 =
            // 2020 and the range starts on the 1st of January 2020; this also pushes the date to
            // any child still set.
            ViewDate = new DateOnly(
                ViewDate.Year - (ViewDate.Year % 10),
                1,
                1);
            // The decade level gets no change-view command, so the chain of switches ends here.
            return new CalendarYearsRangeViewModel(SelectedDate, ViewDate, Today, m_yearSelectedCommand, null, m_minDate, Today);
        }

        private void OnChangeToYearViewCommand(object obj)
        {
            // The month view pages on its own, so the year shown is taken from it.
            ViewDate = CalendarMonthViewModel?.ViewDate ?? ViewDate;
            CalendarMonthViewModel = null;
            CalendarYearViewModel = CreateCalendarYearViewModel();
            CalendarYearsRangeViewModel = null;
        }

        private void OnChangeToYearsRangeViewCommand(object obj)
        {
            // Taken from the year child so the decade shown contains the year that child paged to;
            // falls back to the current view date when that child is absent.
            ViewDate = CalendarYearViewModel?.ViewDate ?? ViewDate;
            CalendarMonthViewModel = null;
            CalendarYearViewModel = null;
            CalendarYearsRangeViewModel = CreateCalendarYearsRangeViewModel();
        }

        private void OnMonthSelectedCommand(DateOnly date)
        {
            // The current children are cleared before ViewDate changes so they are not pushed the
            // new date, then the month child is built from it.
            CalendarYearsRangeViewModel = null;
            CalendarYearViewModel = null;

            ViewDate = date;

            CalendarMonthViewModel = CreateCalendarMonthViewModel();
        }

        private void OnYearSelectedCommand(DateOnly date)
        {
            CalendarYearsRangeViewModel = null;
            CalendarMonthViewModel = null;

            // The picked date becomes the view date, so the new year child opens on the chosen
            // year.
            ViewDate = date;

            CalendarYearViewModel = CreateCalendarYearViewModel();
        }
    }
}
