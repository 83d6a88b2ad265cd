/*
 * Code-behind for a filter panel grid that connects its menu, keypad icon and filter entry to a
 * FilterPanelViewModel taken from the BindingContext. The constructor binds the menu view to the
 * model's CommonMenuViewModel and attaches a behavior that keeps the menu position in two-way sync
 * with MenuPosition. If an UpdateMonitorService is registered, a hidden marker is added and its
 * visibility follows HasAvailableUpdate while the panel is loaded. The click handlers act only
 * when the BindingContext is a FilterPanelViewModel, and they log errors rather than rethrow them.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using GalteVan.Communicator.BusinessLogic;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Behaviors;
using GalteVan.Communicator.Controls.Extensions;
using GalteVan.Communicator.Controls.Menu;
using GalteVan.Communicator.Controls.Models;
using GalteVan.Communicator.Controls.Primitives;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace GalteVan.Communicator.Controls.Filters
{
  public partial class FilterPanelView : Grid
  {
    readonly UpdateMonitorService m_updateMonitor;
    readonly MarkerView m_updateMarker;
    public FilterPanelView()
    {
      this.BackgroundColor = Colors.White;

      InitializeComponent();

      menuView.SetBinding(
        BindingContextProperty,
        static (FilterPanelView view) => (view.BindingContext as FilterPanelViewModel)?.CommonMenuViewModel,
        source: this);
      // The behavior's BindingContext follows this view's, so the next binding, which names no
      // source, reads from the same view model.
      AbsolutePositionBehavior absolutePositionBehavior =
        new AbsolutePositionBehavior();
      absolutePositionBehavior.SetBinding(
        BindingContextProperty,
        static (FilterPanelView view) => view.BindingContext,
        source: this,
        mode: BindingMode.OneWay);
      // This binding is two-way, so positions the behavior sets flow back into MenuPosition, and
      // the converter is passed an empty NullablePoint as its parameter.
      absolutePositionBehavior.SetBinding(
        AbsolutePositionBehavior.AbsolutePositionProperty,
        static (FilterPanelViewModel viewModel) => viewModel?.CommonMenuViewModel.MenuPosition,
        mode: BindingMode.TwoWay,
        converter: Application.Current.Resources.TryGetOrDefault<IValueConverter>("DefaultForNullConverter"),
        converterParameter: new NullablePoint(null, null));
      menuView.Behaviors.Add(absolutePositionBehavior);

      // When no service is registered, the marker and the Loaded and Unloaded handlers are never
      // set up, so those handlers can rely on both fields being non-null.
      m_updateMonitor =
        IPlatformApplication.Current?.Services.GetService(typeof(UpdateMonitorService)) as UpdateMonitorService;
      if (m_updateMonitor != null)
      {
        m_updateMarker =
          new MarkerView
          {
            MarkerColor = Application.Current.Resources.TryGetOrDefault<Color>("MainBlue"),
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 3, 0),
            TranslationY = -8,
            IsVisible = false
          };
        this.Loaded += OnLoaded;
        this.Unloaded += OnUnloaded;

        this.Add(m_updateMarker);
      }
    }

    void OnLoaded(object sender, EventArgs e)
    {
      // Removing the handler first keeps a single subscription if Loaded fires more than once.
      m_updateMonitor.HasAvailableUpdateChanged -= UpdateMarker;
      m_updateMonitor.HasAvailableUpdateChanged += UpdateMarker;
      // Syncs the marker at once, since the flag may have changed while the panel was unloaded.
      UpdateMarker();
    }

    void OnUnloaded(object sender, EventArgs e)
    {
      m_updateMonitor.HasAvailableUpdateChanged -= UpdateMarker;
    }

    /// <summary>
    /// Sets the visibility through the view's dispatcher, whatever thread raises the change event.
    /// </summary>
    void UpdateMarker() => this.Dispatcher.Dispatch(() => m_updateMarker.IsVisible = m_updateMonitor.HasAvailableUpdate);

    public GaltevanEntry FilterEntry => m_filterEntry;

    public FilterPanelViewModel FilterPanelViewModel => this.BindingContext as FilterPanelViewModel;

    protected override void OnBindingContextChanged()
    {
      base.OnBindingContextChanged();
      // FilterPanelViewModel is derived from BindingContext and raises no change of its own, so
      // bindings to it are refreshed here.
      OnPropertyChanged(nameof(FilterPanelViewModel));
    }

    void MenuButtonClicked(object sender, EventArgs e)
    {
      try
      {
        if (!(this.BindingContext is FilterPanelViewModel viewModel) || !(sender is GaltevanImageButton button))
          return;

        Point buttonPosition = button.AbsolutePosition();
        // The menu opens at the button's centre: a button at (100, 40) sized 48 by 32 gives (124,
        // 56).
        Point menuPosition =
          new Point(
            buttonPosition.X + (button.Width / 2),
            buttonPosition.Y + (button.Height / 2));
        viewModel.CommonMenuViewModel.OpenMenu(menuPosition);
      }
      catch (Exception ex)
      {
        UILogger.LogError(ex, "Failed on menu button clicked");
      }
    }

    void OnOpenKeypadIconClicked(object sender, EventArgs e)
    {
      try
      {
        if (this.BindingContext is FilterPanelViewModel viewModel)
        {
          viewModel.OpenKeypadCommand.Execute(null);
        }
      }
      catch (Exception ex)
      {
        UILogger.LogError(ex, "Failed on open keypad icon clicked in filter panel view");
      }
    }

    void OnFilterEntryCompleted(object sender, EventArgs e)
    {
      // Null text fails the == true check. Text "/crash boom" clears the entry and throws with the
      // trimmed remainder "boom".
      if (m_filterEntry.Text?.StartsWith("/crash") == true)
      {
        string withoutCommand = m_filterEntry.Text.Substring("/crash".Length);
        m_filterEntry.Text = "";
        throw new TestException("Test crash from filter panel: ", withoutCommand.Trim());
      }
    }
  }
}
