/*
 * Lays a check-mark image over the first Switch placed in this grid and shows the image only while
 * the bindable IsChecked value is true. The constructor adds the image before any switch arrives,
 * so OnChildAdded also sees it but ignores it, since only a Switch is adopted. Once a switch is
 * adopted, the image's ZIndex is set one above it so the mark draws on top. Two data triggers
 * bound to the wrapper's own IsEnabled dim the mark to 0.6 opacity while disabled and return it to
 * 1 when enabled.
 */
using GalteVan.Communicator.BusinessLogic.Logging;

namespace GalteVan.Communicator.Controls.Primitives
{
    class CheckableSwitchWrapper : Grid
    {
        /// <summary>
        /// Defaults to false and binds two-way; each change runs OnIsCheckedChanged, which mirrors
        /// the new value onto the image's IsVisible.
        /// </summary>
        public static readonly BindableProperty IsCheckedProperty =
          BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(CheckableSwitchWrapper), false, propertyChanged: OnIsCheckedChanged, defaultBindingMode: BindingMode.TwoWay);

        private readonly Image m_checkBoxImage;
        private Switch m_switch;

        private static void OnIsCheckedChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is CheckableSwitchWrapper wrapper && newValue is bool value)
            {
                wrapper.m_checkBoxImage.IsVisible = value;
            }
        }

        public CheckableSwitchWrapper()
        {
            m_checkBoxImage = new Image
            {
                Source = "switch_checkbox.svg",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(0,0,8,0),
                HeightRequest = 9,
                WidthRequest = 12,
                IsVisible = false,
                InputTransparent = true,
                Triggers = {
                    new DataTrigger(typeof(Image))
                    {
                        // The source is this wrapper rather than the image's inherited
                        // BindingContext, so the opacity follows the wrapper's IsEnabled.
                        Binding= new Binding(nameof(IsEnabled), source: this),
                        Value = false,
                        Setters =
                        {
                            new Setter { Property = OpacityProperty, Value = 0.6},
                        }
                    },
                    new DataTrigger(typeof(Image))
                    {
                        Binding= new Binding(nameof(IsEnabled), source: this),
                        Value = true,
                        Setters =
                        {
                            new Setter { Property = OpacityProperty, Value = 1},
                        }
                    }
                }
            };
            Add(m_checkBoxImage);
        }

        public Switch Entry => m_switch;
        public bool IsChecked
        {
            get => (bool)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        protected override void OnChildAdded(Element child)
        {
            try
            {
                base.OnChildAdded(child);

                // Non-Switch children and every Switch after the first are ignored, so m_switch is
                // set at most once.
                if (child is not Switch entry || m_switch is not null) return;
                m_switch = entry;
                // The ZIndex is copied only at adoption, so later ZIndex changes on the switch
                // leave the mark where it is.
                m_checkBoxImage.ZIndex = m_switch.ZIndex + 1;
            }
            catch (Exception ex)
            {
                UILogger.LogError(ex, "Failed on child added in floating entry placeholder");
            }
        }
    }
}
