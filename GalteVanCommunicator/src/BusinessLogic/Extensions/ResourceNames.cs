namespace GalteVan.Communicator.BusinessLogic.Extensions;

/// <summary>
/// Names of the application resource keys read from code.
/// </summary>
public static class ResourceNames
{
	public const string CallsJournalGroupHeight = "CallsJournalGroupHeight";

	public const string Default_Label = "Default_Label";

	public const string MainGray = "MainGray";

	public const string MainSelectedArea = "MainSelectedArea";

	public const string TablesSeparator = "TablesSeparator";

	public const string TextSmallSize = "TextSmallSize";
}
