/*
 * Steps the shared navigation by ten years and labels the span from the view year to nine years
 * later, so a view year of 2020 shows 2020-2029 and moves to 2010 or 2030, each tested against the
 * bounds.
 */
namespace GalteVan.Communicator.Controls.Calendar
{
    public class CalendarYearsRangeNavigationViewModel : CalendarNavigationViewModel
    {
        public CalendarYearsRangeNavigationViewModel(DateOnly dateOnly, Action<DateOnly> viewDateChanged, Command changeViewCommand, DateOnly maxDate, DateOnly minDate) : base(dateOnly, viewDateChanged, changeViewCommand, maxDate, minDate)
        {
        }

        protected override DateOnly GetNextValue()
        {
            return m_viewDate.AddYears(10);
        }

        protected override DateOnly GetPreviousValue()
        {
            return m_viewDate.AddYears(-10);
        }

        protected override string GetViewDateString()
        {
            return m_viewDate.Year + "-" + (m_viewDate.Year + 9);
        }
    }
}
