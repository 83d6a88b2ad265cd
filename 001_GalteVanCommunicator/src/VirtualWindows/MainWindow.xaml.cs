using System.ComponentModel;
using GalteVan.Communicator.Controls;
#nullable disable
using Microsoft.UI.Windowing;
using Microsoft.UI;
namespace GalteVan.Communicator.VirtualWindows;
public partial class MainWindow : System.ComponentModel.INotifyPropertyChanged
{
}
