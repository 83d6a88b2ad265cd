/*
 * Steps the shared navigation one calendar year at a time and labels it with the four-digit year,
 * so with a view date in 2023 the move flags test 2022 and 2024 against the bounds.
 */
namespace GalteVan.Communicator.Controls.Calendar
{
    public class CalendarYearNavigationViewModel : CalendarNavigationViewModel
    {
        public CalendarYearNavigationViewModel(DateOnly dateOnly, Action<DateOnly> viewDateChanged, Command changeViewCommand, DateOnly maxDate, DateOnly minDate) : base(dateOnly, viewDateChanged, changeViewCommand, maxDate, minDate)
        {
        }

        protected override DateOnly GetNextValue()
        {
            return m_viewDate.AddYears(1);
        }

        protected override DateOnly GetPreviousValue()
        {
            return m_viewDate.AddYears(-1);
        }

        protected override string GetViewDateString()
        {
            return m_viewDate.ToString("yyyy");
        }
    }
}
