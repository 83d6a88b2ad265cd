namespace GalteVan.Communicator.BusinessLogic.Services;

/// <summary>
/// One line of the update CDN's cdn.txt: file name, build and size.
/// </summary>
public readonly record struct UpdatePackageInfo(string Name, int Version, long Size);
