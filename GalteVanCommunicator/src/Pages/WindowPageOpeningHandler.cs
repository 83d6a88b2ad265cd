namespace GalteVan.Communicator.Pages;

/// <summary>
/// Handles <see cref="WindowPage.Opening"/>: the handler may change the size and position in the event args.
/// </summary>
public delegate void WindowPageOpeningHandler(object sender, WindowPageOpeningEventArgs e);
