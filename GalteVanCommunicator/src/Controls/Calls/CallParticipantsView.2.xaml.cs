using System.ComponentModel;
using Microsoft.Maui.Controls.Shapes;
using RTCore;
using GalteVan.Communicator.Controls.ViewModels;
namespace GalteVan.Communicator.Controls.Calls;
public partial class CallParticipantsView : INotifyPropertyChanged
{
}
