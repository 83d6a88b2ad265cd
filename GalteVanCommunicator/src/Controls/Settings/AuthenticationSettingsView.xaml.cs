/*
 * Code-behind for a compiled XAML settings view in which tapping either label inverts its paired
 * checkbox, enlarging each checkbox's tap target.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace GalteVan.Communicator.Controls.Settings;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class AuthenticationSettingsView : ContentView {
  public AuthenticationSettingsView() {
    InitializeComponent();
  }

  /// <summary>
  /// Bindings on the checkbox see the new value just as if the box itself were tapped.
  /// </summary>
  private void OnAutoStartLabelTapped(object? sender, TappedEventArgs e) {
    autoStartCheckbox.IsChecked = !autoStartCheckbox.IsChecked;
  }

  private void OnShowTitleLabelTapped(object? sender, TappedEventArgs e) {
    showTitleCheckbox.IsChecked = !showTitleCheckbox.IsChecked;
  }
}
