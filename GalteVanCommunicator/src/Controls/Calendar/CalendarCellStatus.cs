namespace GalteVan.Communicator.Controls.Calendar;

/// <summary>
/// Styling state of a calendar cell.
/// </summary>
public enum CalendarCellStatus
{
    Default,
    Hover,
    Selected,
    Today
}
