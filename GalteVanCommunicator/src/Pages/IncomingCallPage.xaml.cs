/*
 * Hosts an incoming-call list view in a white, full-width content area, binds the page to the
 * given view model, and saves the position through that view model whenever the page is moved.
 */
using GalteVan.Communicator.Controls.Calls;
using GalteVan.Communicator.Controls.Calls.IncomingCalls;

namespace GalteVan.Communicator.Pages;

public partial class IncomingCallPage : WindowPage
{
    private readonly IncomingCallListViewModel m_viewModel;

    public IncomingCallPage(IncomingCallListViewModel viewModel)
    {
        // The binding context is set before InitializeComponent so bindings in the markup resolve
        // against the view model as they are created.
        BindingContext = viewModel;

        InitializeComponent();

        m_viewModel = viewModel;

        contentView.Content = new IncomingCallListView
        {
            BackgroundColor = Colors.White,
            HorizontalOptions = LayoutOptions.Fill
        };

        this.SetBinding(BindingContextProperty, static (IncomingCallListViewModel viewModel) => viewModel);
    }

    private void OnMoved(object? sender, System.EventArgs e)
    {
        // Each move event saves the position at once.
        m_viewModel.SavePosition();
    }
}
