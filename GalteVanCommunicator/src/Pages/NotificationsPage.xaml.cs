/*
 * MAUI page code-behind that binds itself to the injected view model and forwards each move event
 * to the view model's position save.
 */
using Microsoft.Maui.Controls;
using System;
using GalteVan.Communicator.Controls.Primitives;

namespace GalteVan.Communicator.Pages;

public partial class NotificationsPage
{
    private readonly NotificationsPageViewModel m_viewModel;

    public NotificationsPage(NotificationsPageViewModel viewModel)
    {
        this.m_viewModel = viewModel;
        // Set before InitializeComponent, so XAML-created bindings have this context from the
        // start.
        this.BindingContext = viewModel;

        this.InitializeComponent();
    }

    private void OnMoved(object? sender, EventArgs e)
    {
        this.m_viewModel.SavePosition();
    }
}
