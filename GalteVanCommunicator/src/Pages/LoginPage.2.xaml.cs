using Microsoft.Maui.Controls.Xaml;
using GalteVan.Communicator.Controls;
using GalteVan.Communicator.Controls.Chats;
using GalteVan.Communicator.Controls.ViewModels;
#nullable disable
using Microsoft.UI.Windowing;
namespace GalteVan.Communicator.Pages;
public partial class LoginPage : GalteVan.Communicator.Controls.ShellPage, System.ComponentModel.INotifyPropertyChanged, System.IDisposable
{
}
