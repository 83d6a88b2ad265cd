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

        private readonly CalendarViewModel m_viewModel = new CalendarViewModel();

        public CalendarView()
        {
            InitializeComponent();
            // The view creates its own view model for the inner views only, so bindings a host
            // sets on this control still resolve against the host's BindingContext.
            Content.BindingContext = m_viewModel;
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
            // The view model is created with the view, so values set by the host reach it.
            if (bindable is CalendarView view && newValue is DateOnly date)
            {
                view.m_viewModel.SelectedDate = date;
            }
        }

        private static void SelectDateCommandChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is CalendarView view)
            {
                if (newValue is Command<DateOnly> command)
                {
                    view.m_viewModel.SetDateSelectedCommand(command);
                }
            }
        }
    }
}
