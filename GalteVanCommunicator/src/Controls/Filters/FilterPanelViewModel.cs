/*
 * Handles text typed into a filter panel. The text-changed command either forwards a single keypad
 * character to the active call, or passes the text to the filter callback and opens the keypad
 * when the text normalizes to a phone number. Across invocations it keeps the previously seen
 * text, which is used to spot one-character growth. The CallsEnabled flag gates both call paths.
 * The creator must set OpenKeypadCommand before text arrives with calls enabled; any exception
 * raised inside the command is caught and logged.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using System.ComponentModel;
using System.Linq;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Menu;

namespace GalteVan.Communicator.Controls.Filters
{
    public class FilterPanelViewModel : INotifyPropertyChanged
    {
        // —— Общие ——
        public CommonMenuViewModel CommonMenuViewModel { get; }
        private string m_text;
        public string Text
        {
            get => m_text;
            set
            {
                // Notifies only on a real change, so assigning the same string raises no
                // PropertyChanged.
                if (m_text != value)
                {
                    m_text = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
                }
            }
        }
        public string Placeholder { get; init; }

        // Сообщаем VM — это таб "Чаты"?
        public bool IsChatTab { get; init; }

        public System.Action<string> OnTextChanged { get; init; }
        public Command<string> TextChangedCommand { get; }
        public Command<string> OpenKeypadCommand { set; get; }

        // —— Звонки внутри VM ——
        private readonly CallsService m_callsService;
        public bool CallsEnabled { get; set; }
        /// <summary>
        /// Last text handled by the command; a keystroke is assumed when the new text is exactly
        /// one character longer.
        /// </summary>
        private string m_oldText = "";
        private readonly Jobs m_jobs;
        private readonly ILogger m_logger;
        public FilterPanelViewModel(CallsService callsService, CommonMenuViewModel commonMenuViewModel, Jobs jobs, ILogger logger)
        {
            m_callsService = callsService;
            m_jobs = jobs;
            m_logger = logger;

            CommonMenuViewModel = commonMenuViewModel;
            TextChangedCommand = new Command<string>(OnTextChangedCommand);
            CallsEnabled = true;
        }

        void OnTextChangedCommand(string text)
        {
            try
            {
                // The baseline is updated before any early return, so every invocation, including
                // forwarded keystrokes, moves it forward.
                string previous = m_oldText ?? "";
                m_oldText = text ?? "";

                if (CallsEnabled)
                {
                    // 1) Ввод одного символа из кейпада идёт только во время звонка
                    if (m_callsService.MainCall is not null && previous.Length + 1 == text?.Length)
                    {
                        // E.g. previous "12", new "125" during a call: '5' goes to the call and
                        // filtering is skipped, whereas pasting "125" into an empty box fails the
                        // length test.
                        char c = text.Last();
                        if (c == '+' || c == '*' || c == '#' || (c >= '0' && c <= '9'))
                        {
                            OpenKeypadCommand.Execute(text);
                            // The key-processing task is registered with m_jobs instead of
                            // awaited, so the command handler stays synchronous.
                            m_jobs.Add("ProcessKeyAsync", m_callsService.MainCall?.ProcessKeyAsync(c));
                            return;
                        }
                    }
                }
                // 2) Просто обновляем фильтр
                OnTextChanged?.Invoke(text);

                // 3) Нужно набрать исходящий звонок
                if (CallsEnabled)
                {
                    // The filter callback has already run; the keypad opens only if the normalized
                    // phone string is non-empty.
                    if (!string.IsNullOrEmpty(PhoneNormalizer.NormalizePhone(text)))
                    {
                        OpenKeypadCommand.Execute(text);
                    }
                }
            }
            catch (System.Exception ex)
            {
                m_logger?.LogError(ex, "Error while processing TextChangedCommand: " + ex.Message);
            }
        }

        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
