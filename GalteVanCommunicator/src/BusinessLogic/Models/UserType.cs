namespace GalteVan.Communicator.BusinessLogic.Models;

/// <summary>
/// Kind of entry in the server's user list: a person, a group or a department.
/// </summary>
public enum UserType
{
    User = 0,
    Group = 1,
    Department = 2
}
