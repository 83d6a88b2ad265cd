/*
 * Code-behind that loads the view's markup and exposes its entry field to callers.
 */
namespace GalteVan.Communicator.Controls.Authentication;

public partial class OtpVerificationView
{
    public Primitives.GaltevanEntry OtpInput => otpEntry;

    public OtpVerificationView()
    {
        this.InitializeComponent();
    }
}
