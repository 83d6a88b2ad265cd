/*
 * Code-behind that binds the settings window to its view model and shows it by setting the view
 * model's IsVisible flag.
 */
using GalteVan.Communicator.Controls.ModalWindows;

namespace GalteVan.Communicator.Pages
{
    public partial class SettingsWindowPage : WindowPage
	{
		#region Fields

        private readonly SettingsWindowPageViewModel m_viewModel;

        #endregion

		#region Constructors

		public SettingsWindowPage(SettingsWindowPageViewModel viewModel)
        {
            // Set before InitializeComponent, so bindings resolve against the view model as the
            // XAML loads.
            BindingContext = viewModel;

			InitializeComponent();

			m_viewModel = viewModel;
        }

        #endregion

        #region Methods

        public void Open()
        {
            m_viewModel.IsVisible = true;
        }

		#endregion
	}
}
