namespace GalteVan.Communicator.BusinessLogic.Models.History;

/// <summary>
/// Category flags of an e-mail event, sent as a number string.
/// </summary>
[System.Flags]
public enum EmailCategory
{
    None = 0,
    Closed = 1,
    Trash = 2,
    Spam = 4
}
