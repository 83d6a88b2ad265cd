namespace GalteVan.Communicator;

/// <summary>
/// Names shared by the app's service registrations and the classes that ask for them.
/// </summary>
public static class Constants
{
    /// <summary>
    /// Keys of keyed services in the DI container.
    /// </summary>
    public static class ServicesKeys
    {
        /// <summary>
        /// The Jobs that UI view models (the chat messages) run their background work on.
        /// </summary>
        public const string UIJobs = "UIJobs";
    }
}
