using System.ComponentModel;
using GalteVan.Communicator.Controls;
#nullable disable
#if WINDOWS
using Microsoft.UI.Windowing;
using Microsoft.UI;
#endif
namespace GalteVan.Communicator.VirtualWindows;
public partial class MainWindow : System.ComponentModel.INotifyPropertyChanged
{
}
