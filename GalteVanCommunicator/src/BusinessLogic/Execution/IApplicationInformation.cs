namespace GalteVan.Communicator.BusinessLogic.Execution;

/// <summary>
/// Name, version, build and build date of the running application (ApplicationInformation in the app).
/// </summary>
public interface IApplicationInformation
{
	String Name { get; }

	String Version { get; }

	Int32 Build { get; }

	DateTime BuildDate { get; }

	String CopyrightDateString { get; }

	void Initialize();
}
