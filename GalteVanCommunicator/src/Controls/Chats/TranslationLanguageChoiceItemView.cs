using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
#if WINDOWS
using Microsoft.UI.Xaml.Controls;
#endif
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Logging;
#if WINDOWS
using GalteVan.Communicator.Platforms.Windows.Extensions;
#endif

namespace GalteVan.Communicator.Controls.Chats;

/// <summary>
/// Shows a language as a short code span, a space and a name span, coloured by selection, with a
/// hand cursor while the pointer is over it.
/// </summary>
public class TranslationLanguageChoiceItemView : Label
{
	public TranslationLanguageChoiceItemView()
	{
		try
		{
			Style = Application.Current!.Resources.TryGetOrDefault<Style>("Default_Label");
			m_codeSpan = new Span
			{
				FontFamily = Application.Current!.Resources.TryGetOrDefault<string>("TextNormalFontfamily"),
				FontSize = Application.Current!.Resources.TryGetOrDefault<double>("TextSmallSize")
			};
			// One-time binding: code and name are read once per binding context, since the item
			// view model sets them only at init.
			m_codeSpan.SetBinding(Span.TextProperty, static (TranslationLanguageChoiceItemViewModel viewModel) => viewModel.LanguageCode, mode: BindingMode.OneTime);
			FormattedText = new FormattedString();
			FormattedText.Spans.Add(m_codeSpan);
			FormattedText.Spans.Add(new Span
			{
				Text = " "
			});
			m_nameSpan = new Span
			{
				FontFamily = Application.Current!.Resources.TryGetOrDefault<string>("TextNormalFontfamily"),
				FontSize = Application.Current!.Resources.TryGetOrDefault<double>("TextNormalSize"),
			};
			m_nameSpan.SetBinding(Span.TextProperty, static (TranslationLanguageChoiceItemViewModel viewModel) => viewModel.LanguageName, mode: BindingMode.OneTime);
			FormattedText.Spans.Add(m_nameSpan);
			GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new Command(OnClickCommand)
			});
			GestureRecognizers.Add(new PointerGestureRecognizer
			{
				PointerEnteredCommand = new Command(OnPointerEnteredCommand),
				PointerExitedCommand = new Command(OnPointerExitedCommand)
			});
		}
		catch (Exception exception)
		{
			UILogger.LogError(exception, "Failed to construct translation language choice item view");
		}
	}

	protected override void OnBindingContextChanged()
	{
		try
		{
			base.OnBindingContextChanged();

			// Unhook the previous view model first, or a reused view would keep recolouring for an
			// item it no longer shows.
			if (m_viewModel != null)
			{
				m_viewModel.PropertyChanged -= OnViewModelPropertyChanged!;
				m_viewModel = null;
			}

			if (BindingContext is TranslationLanguageChoiceItemViewModel itemViewModel)
			{
				m_viewModel = itemViewModel;
				m_viewModel.PropertyChanged += OnViewModelPropertyChanged!;
				// Colours are applied through the main thread, so property changes raised from
				// another thread still update the spans safely.
				MainThread.BeginInvokeOnMainThread(UpdateView);
			}
		}
		catch (Exception exception)
		{
			UILogger.LogError(exception, "Failed on binding context changed in translation language choice item view");
		}
	}

	private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		// Only selection changes affect the colours; other property notifications are ignored.
		if (e.PropertyName == nameof(TranslationLanguageChoiceItemViewModel.IsSelected))
			MainThread.BeginInvokeOnMainThread(UpdateView);
	}

	private void UpdateView()
	{
		try
		{
			// A null view model falls to the unselected colours.
			if (m_viewModel?.IsSelected == true)
			{
				m_codeSpan.TextColor = Application.Current!.Resources.TryGetOrDefault<Color>("MainBlue");
				m_nameSpan.TextColor = Application.Current!.Resources.TryGetOrDefault<Color>("MainBlue");
			}
			else
			{
				m_codeSpan.TextColor = Application.Current!.Resources.TryGetOrDefault<Color>("MainGray");
				m_nameSpan.TextColor = Application.Current!.Resources.TryGetOrDefault<Color>("MainBlack");
			}
		}
		catch (Exception exception)
		{
			UILogger.LogError(exception, "Failed on update view in translation language choice item view");
		}
	}

	private void OnPointerEnteredCommand(object? obj)
	{
		// The cursor is only changed when the platform view is a WinUI TextBlock; other platform
		// views are left alone.
#if WINDOWS
		if (Handler!.PlatformView is not TextBlock textBlock)
			return;

		textBlock.SetHandCursor();
#endif
	}

	private void OnPointerExitedCommand(object? obj)
	{
		try
		{
#if WINDOWS
			if (Handler!.PlatformView is not TextBlock textBlock)
				return;

			textBlock.SetCursor(null);
#endif
		}
		catch (Exception exception)
		{
			UILogger.LogError(exception, "Failed on pointer exited command in translation language choice item view");
		}
	}

	private void OnClickCommand(object? obj)
	{
		try
		{
			// The item passes itself as the parameter, so one shared command can tell which
			// language was chosen.
			m_viewModel?.SelectCommand.Execute(m_viewModel);
		}
		catch (Exception exception)
		{
			UILogger.LogError(exception, "Failed on click command in translation language choice item view");
		}
	}

	private readonly Span m_codeSpan;
	private readonly Span m_nameSpan;
	private TranslationLanguageChoiceItemViewModel? m_viewModel;
}
