namespace GalteVan.Communicator.Controls.Calendar
{
    public partial class CalendarView : ContentView
    {
        /// <summary>
        /// Pushes host changes into the view model, which also moves the displayed month to the new
        /// date.
        /// </summary>
        public static readonly BindableProperty SelectedDateProperty = BindableProperty.Create(
            nameof(SelectedDate), typeof(DateOnly), typeof(CalendarView), default(DateOnly),
            BindingMode.TwoWay, propertyChanged: SelectedDateChanged);

        /// <summary>
        /// The host command is stored in the view model and run after a day is picked, so the host
        /// learns of the choice.
        /// </summary>
        public static readonly BindableProperty DateSelectedCommandProperty = BindableProperty.Create(
            nameof(DateSelectedCommand), typeof(Command<DateOnly>), typeof(CalendarView), default(Command),
            BindingMode.TwoWay, propertyChanged: SelectDateCommandChanged);

        public CalendarView()
        {
            InitializeComponent();
            // The view creates its own view model, so a host BindingContext does not reach the
            // inner views.
            BindingContext = new CalendarViewModel();
        }

        public DateOnly SelectedDate
        {
            get => (DateOnly)GetValue(SelectedDateProperty);
            set => SetValue(SelectedDateProperty, value);
        }

        public Command<DateOnly> DateSelectedCommand
        {
            get => (Command<DateOnly>)GetValue(DateSelectedCommandProperty);
            set => SetValue(DateSelectedCommandProperty, value);
        }

        private static void SelectedDateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Values set before the view model exists are ignored; the constructor sets it, so
            // this only guards a replaced context.
            if (bindable.BindingContext is CalendarViewModel model && newValue is DateOnly date)
            {
                model.SelectedDate = date;
            }
        }

        private static void SelectDateCommandChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable.BindingContext is CalendarViewModel model)
            {
                if (newValue is Command<DateOnly> command)
                {
                    model.SetDateSelectedCommand(command);
                }
            }
        }
    }
}
