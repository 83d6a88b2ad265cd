/*
 * Builds a two-row header bound to a PublicChatHeaderViewModel. The organization row hands its
 * nested ChatOrganizationViewModel to a ChatOrganizationView, and the contact row pairs an icon
 * with each of e-mail, phone and IP address. The visibility of the organization row and of each
 * icon is derived by NotNullValueConverter from the value it sits next to. Tapping the e-mail or
 * phone label runs the matching view model command.
 */
using GalteVan.Communicator.BusinessLogic;
using GalteVan.Communicator.BusinessLogic.Search;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.Controls.Converters;

namespace GalteVan.Communicator.Controls.Chats;

/// <summary>
/// Public chat header: organization row, then a row of clickable e-mail and phone plus the
/// visitor's IP address. Expects a PublicChatHeaderViewModel as BindingContext.
/// </summary>
public class PublicChatHeaderView : VerticalStackLayout
{
    public PublicChatHeaderView()
    {
        // The whole header shows or hides from the view model's IsVisible property.
        this.SetBinding(IsVisibleProperty, nameof(PublicChatHeaderViewModel.IsVisible));

        var chatOrganizationView = new ChatOrganizationView();
        // A path binding, so the child view follows whatever ChatOrganizationViewModel currently
        // holds.
        chatOrganizationView.SetBinding(BindingContextProperty, "ChatOrganizationViewModel");
        var organizationLayout = new HorizontalStackLayout
        {
            Margin = new Thickness(0, 4, 0, 0),
            Children =
            {
                new Image
                {
                    Source = "organization.svg",
                    Style = Application.Current.Resources.TryGetOrDefault<Style>("Icon_Base"),
                    Margin = new Thickness(0, 0, 4, 0)
                },
                chatOrganizationView
            }
        };
        // The row's visibility uses the nested Organization value, not the
        // ChatOrganizationViewModel object.
        organizationLayout.SetBinding(IsVisibleProperty, "ChatOrganizationViewModel.Organization", converter: new NotNullValueConverter());
        Add(organizationLayout);

        // Each label gets its own recognizer; a recognizer takes its binding context from its
        // label, so the command paths resolve against the header's view model.
        var emailTapGestureRecognizer = new TapGestureRecognizer();
        emailTapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, nameof(PublicChatHeaderViewModel.EmailClickedCommand));
        var phoneTapGestureRecognizer = new TapGestureRecognizer();
        phoneTapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, nameof(PublicChatHeaderViewModel.PhoneClickedCommand));

        var emailImage = new Image
        {
            Source = "email_unread.svg",
            Style = Application.Current.Resources.TryGetOrDefault<Style>("Icon_Base"),
            Margin = new Thickness(0, 0, 4, 0)
        };
        // Only the icon's visibility is bound; the label next to it simply shows whatever Email
        // holds.
        emailImage.SetBinding(IsVisibleProperty, nameof(PublicChatHeaderViewModel.Email), converter: new NotNullValueConverter());

        var emailLabel = new Label
        {
            Style = Application.Current.Resources.TryGetOrDefault<Style>("Default_Label"),
            TextColor = Application.Current.Resources.TryGetOrDefault<Color>("MainBlue"),
            Margin = new Thickness(0, 0, 8, 0),
            GestureRecognizers = { emailTapGestureRecognizer }
        };
        emailLabel.SetBinding(Label.TextProperty, nameof(PublicChatHeaderViewModel.Email));

        var phoneImage = new Image
        {
            Source = "call_gray.svg",
            Style = Application.Current.Resources.TryGetOrDefault<Style>("Icon_Base"),
            Margin = new Thickness(0, 0, 4, 0)
        };
        // Same pattern as the e-mail icon, driven by Phone.
        phoneImage.SetBinding(IsVisibleProperty, nameof(PublicChatHeaderViewModel.Phone), converter: new NotNullValueConverter());

        var phoneLabel = new Label
        {
            Style = Application.Current.Resources.TryGetOrDefault<Style>("Default_Label"),
            TextColor = Application.Current.Resources.TryGetOrDefault<Color>("MainBlue"),
            Margin = new Thickness(0, 0, 8, 0),
            GestureRecognizers = { phoneTapGestureRecognizer }
        };
        phoneLabel.SetBinding(Label.TextProperty, nameof(PublicChatHeaderViewModel.Phone));

        var ipAddressImage = new Image
        {
            Source = "ip_reliable.svg",
            Style = Application.Current.Resources.TryGetOrDefault<Style>("Icon_Base"),
            Margin = new Thickness(0, 0, 4, 0)
        };
        // Same pattern again, driven by IpAddress.
        ipAddressImage.SetBinding(IsVisibleProperty, nameof(PublicChatHeaderViewModel.IpAddress), converter: new NotNullValueConverter());

        var ipAddressLabel = new Label
        {
            Style = Application.Current.Resources.TryGetOrDefault<Style>("Default_Label")
        };
        ipAddressLabel.SetBinding(Label.TextProperty, nameof(PublicChatHeaderViewModel.IpAddress));

        // Pairs appear in the order e-mail, phone, IP; each clickable label's 8-unit right margin
        // separates it from the next icon.
        Add(new HorizontalStackLayout
        {
            Margin = new Thickness(0, 4, 0, 0),
            Children =
            {
                emailImage,
                emailLabel,
                phoneImage,
                phoneLabel,
                ipAddressImage,
                ipAddressLabel
            }
        });
    }
}
