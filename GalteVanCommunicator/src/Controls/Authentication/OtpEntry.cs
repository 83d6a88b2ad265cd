/*
 * Numeric entry without prediction or spell check that clears the login view model's error on each
 * edit and rewrites its own text into normalized code form.
 */
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.Controls.Primitives;
using GalteVan.Communicator.Pages;

namespace GalteVan.Communicator.Controls.Authentication;

public class OtpEntry : GaltevanEntry
{
    public OtpEntry()
    {
        Keyboard = Keyboard.Numeric;
        IsSpellCheckEnabled = false;
        IsTextPredictionEnabled = false;
        ReturnType = ReturnType.Done;
        TextChanged += OnOtpTextChanged;
    }

    private void OnOtpTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Any edit dismisses an earlier error, but only when the binding context is a
        // LoginPageViewModel.
        if (BindingContext is LoginPageViewModel viewModel)
        {
            viewModel.ErrorMessage = null;
        }

        var normalized = OtpCode.Normalize(Text);
        // Reassigning only when the text differs ends the loop. The assignment raises TextChanged
        // again, and the second pass finds the text already normalized.
        if (Text != normalized)
        {
            Text = normalized;
        }
    }
}
