/*
 * Keeps a view date and steps it back or forward one period at a time. It exposes a label and two
 * enable flags that bindings can observe. Subclasses supply the step and the label through the
 * three virtual methods, and Update recomputes all three bound values from them after every date
 * change. A move runs only while its flag is set, then reports the new date through the callback
 * given at construction, whereas SetViewDate changes the date without reporting it.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace GalteVan.Communicator.Controls.Calendar
{
    public class CalendarNavigationViewModel : INotifyPropertyChanged
    {
        private readonly Action<DateOnly> m_viewDateChanged;
        private readonly Command m_changeViewCommand;
        private readonly DateOnly m_maxDate;
        private readonly DateOnly m_minDate;

        private string m_viewDateString;
        private bool m_canMoveLeft = false;
        private bool m_canMoveRight = false;
        protected DateOnly m_viewDate;

        public CalendarNavigationViewModel(DateOnly dateOnly, Action<DateOnly> viewDateChanged, Command changeViewCommand, DateOnly maxDate, DateOnly minDate)
        {
            m_changeViewCommand = changeViewCommand;
            m_viewDateChanged = viewDateChanged;
            m_maxDate = maxDate;
            m_minDate = minDate;
            m_viewDate = dateOnly;

            MoveLeftCommand = new Command(OnMoveLeftCommand);
            MoveRightCommand = new Command(OnMoveRightCommand);

            // Update calls the subclass overrides here, before derived constructor bodies have
            // run, so they must work from m_viewDate alone.
            Update();
        }

        public string ViewDateString
        {
            get => m_viewDateString;
            set
            {
                if (m_viewDateString != value)
                {
                    m_viewDateString = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ViewDateString)));
                }
            }
        }

        public bool CanMoveLeft
        {
            get => m_canMoveLeft;
            set
            {
                if (m_canMoveLeft != value)
                {
                    m_canMoveLeft = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanMoveLeft)));
                }
            }
        }

        public bool CanMoveRight
        {
            get => m_canMoveRight;
            set
            {
                if (m_canMoveRight != value)
                {
                    m_canMoveRight = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanMoveRight)));
                }
            }
        }

        public Command ChangeViewCommand => m_changeViewCommand;

        public ICommand MoveLeftCommand { get; private init; }

        public ICommand MoveRightCommand { get; private init; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does not invoke the date-changed callback, so an owner can call it from inside that
        /// callback without looping back.
        /// </summary>
        public void SetViewDate(DateOnly date)
        {
            m_viewDate = date;
            Update();
        }

        protected virtual DateOnly GetNextValue()
        {
            // The base returns the default date; subclasses override this and the previous value
            // to define the step.
            return default;
        }

        protected virtual DateOnly GetPreviousValue()
        {
            return default;
        }

        protected virtual string GetViewDateString()
        {
            return null;
        }

        private void OnMoveRightCommand()
        {
            if (CanMoveRight)
            {
                // MoveRightCommand is built without a can-execute test, so this check is what
                // stops a move past the limit; SetViewDate runs first so the callback receives the
                // moved date.
                SetViewDate(GetNextValue());
                m_viewDateChanged?.Invoke(m_viewDate);
            }
        }

        private void OnMoveLeftCommand()
        {
            if (CanMoveLeft)
            {
                SetViewDate(GetPreviousValue());
                m_viewDateChanged?.Invoke(m_viewDate);
            }
        }

        private void Update()
        {
            ViewDateString = GetViewDateString();
            // Bounds test only the date one step away: with the year step, a minimum at the start
            // of 2000 and a view date in 2000, the previous value falls in 1999, so CanMoveLeft is
            // false.
            CanMoveLeft = m_minDate <= GetPreviousValue();
            CanMoveRight = GetNextValue() <= m_maxDate;
        }
    }
}
