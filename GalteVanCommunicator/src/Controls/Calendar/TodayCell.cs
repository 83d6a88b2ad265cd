/*
 * Holds a record giving the row and column of a grid cell.
 */
namespace GalteVan.Communicator.Controls.Calendar;

public record TodayCell(int Row, int Column);
