/*
 * Builds the language choice list from TranslateService, marks the service's current language, and
 * tracks whether the chooser is open and where it sits. All items share one command. Tapping an
 * item runs the externally set ItemClickedCommand, moves the selection to that item's code and
 * closes the chooser. SetLanguage changes the selection from code, storing it in the service
 * first. IsOpened and Position notify listeners only when their value really changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Models;

namespace GalteVan.Communicator.Controls.Chats;

public class TranslationLanguageChoiceViewModel : INotifyPropertyChanged
{
	public TranslationLanguageChoiceViewModel(ILogger<TranslationLanguageChoiceViewModel> logger,
		TranslateService translateService)
	{
		try
		{
			m_logger = logger;
			m_translateService = translateService;
			// One command instance is shared by every item; the tapped item is passed as the
			// parameter, so the handler knows which one was chosen.
			var itemClickedCommand = new Command<TranslationLanguageChoiceItemViewModel>(OnItemClickedCommand);
			var languageInfo = m_translateService.GetSelectedLanguage();
			// The initially selected item is found by LanguageId, while later selection changes
			// compare LanguageCode.
			Items = m_translateService.GetLanguages()
				.Select(l => new TranslationLanguageChoiceItemViewModel
				{
					LanguageCode = l.LanguageCode,
					LanguageName = l.LanguageName,
					IsSelected = l.LanguageId == languageInfo.LanguageId,
					SelectCommand = itemClickedCommand
				})
				.ToArray();
			m_position = new NullablePoint(0, 0);
			m_isOpened = false;
		}
		catch (Exception exception)
		{
			UILogger.LogError(exception, "Failed to construct translation language choice view model");
		}
	}
	public bool IsOpened
	{
		get => m_isOpened;
		set
		{
			if (m_isOpened != value)
			{
				m_isOpened = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOpened)));
			}
		}
	}

	public NullablePoint Position
	{
		get => m_position;
		set
		{
			if (m_position != value)
			{
				m_position = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Position)));
			}
		}
	}

	public IReadOnlyList<TranslationLanguageChoiceItemViewModel> Items { get; set; } = null!;
	public Command<TranslationLanguageChoiceItemViewModel> ItemClickedCommand { get; set; } = null!;

	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>
	/// Items whose code equals languageCode become selected and all others are cleared, so an
	/// unknown code leaves none selected.
	/// </summary>
	public void SetLanguage(string languageCode)
	{
		try
		{
			m_translateService.SetSelectedLanguage(languageCode);
			foreach (var item in Items)
			{
				item.IsSelected = item.LanguageCode == languageCode;
			}
		}
		catch (Exception exception)
		{
			m_logger.LogError(exception, "Failed to set language in translation language choice view model");
		}
	}

	private void OnItemClickedCommand(TranslationLanguageChoiceItemViewModel model)
	{
		try
		{
			// The null-conditional skips the outer command when none is set. If that command
			// throws, the catch skips the remaining steps, so the selection stays and the chooser
			// remains open.
			ItemClickedCommand?.Execute(model);
			foreach (var item in Items)
			{
				item.IsSelected = item.LanguageCode == model.LanguageCode;
			}
			// Closing raises IsOpened only if the chooser was open.
			IsOpened = false;
		}
		catch (Exception exception)
		{
			m_logger.LogError(exception, "Failed on item clicked command in translation language choice view model");
		}
	}

	private readonly ILogger<TranslationLanguageChoiceViewModel> m_logger;
	private readonly TranslateService m_translateService;
	private NullablePoint m_position;
	private bool m_isOpened;
}
