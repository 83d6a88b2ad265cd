/*
 * Code-behind for a grid whose end-call icon runs the bound view model's finish command and logs
 * any exception instead of letting it escape.
 */
using GalteVan.Communicator.BusinessLogic.Logging;

namespace GalteVan.Communicator.Controls.Calls;

public partial class CallView : global::Microsoft.Maui.Controls.Grid
{
	public CallView()
	{
		InitializeComponent();
	}

	private void OnEndCallIconClicked(object sender, EventArgs e)
	{
        try
        {
            // If the binding context is not a CallViewModel, the click does nothing.
            if (BindingContext is CallViewModel callViewModel)
            {
                callViewModel.FinishCallCommand.Execute(null);
            }
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed on end call icon clicked in call view");
        }
    }
}
