using GalteVan.Communicator.BusinessLogic.Logging;

namespace GalteVan.Communicator.Controls.Calls
{
	public partial class MainCallView : Grid
	{
		public MainCallView()
		{
			InitializeComponent();
		}

		private void OnEndCallIconClicked(object sender, EventArgs e)
		{
			try
			{
				// Does nothing when the binding context is not a MainCallViewModel, so the tap is
				// ignored.
				if (BindingContext is MainCallViewModel viewModel)
				{
					viewModel.FinishCallCommand.Execute(null);
				}
			}
			catch (Exception ex)
			{
				// Failures are logged and swallowed so a broken hang-up cannot crash the app.
				UILogger.LogError(ex, "Failed on end call icon clicked in main call view");
			}
		}
	}
}
