using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.Logic;

namespace GalteVan.Communicator.Controls.Calls
{
    public partial class MainCallView : Grid
    {
    }
}
