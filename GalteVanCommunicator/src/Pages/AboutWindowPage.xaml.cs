/*
 * Shows an About page bound to its view model, and keeps a top text span in step with two of the
 * view model's flags. The span holds the view model's build text only while either the update-link
 * flag or the checking-update flag is set. Changes may arrive off the UI thread, so they are
 * redispatched. The store logos load from embedded resources.
 */
using System;
using System.ComponentModel;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Logging;

namespace GalteVan.Communicator.Pages
{
	public partial class AboutWindowPage : WindowPage
	{
		// Хак - в Microsoft.Maui.Resizetizer не получается настроить подключение ресурсов
		// (оказывается, что .NET изолирует ресурсы одного проекта, делая недоступными для других),
		// поэтому подключаем их к текущему проекту в  .csproj файле, а использовать можем из любого проекта,
		// используя следующие пути к ресурсам - 
		private const  string APP_STORE_LOGO_RESOURCE      = "GalteVan.Communicator.Resources.Images.desktop.appstore_logo.png";
		private const  string GOOGLE_PLAY_LOGO_RESOURCE    = "GalteVan.Communicator.Resources.Images.desktop.google_play_logo.png";
		private const  string GOOGLE_PLAY_LOGO_TEXT_RESOURCE = "GalteVan.Communicator.Resources.Images.desktop.google_play_logo_text.png";
		
		public AboutWindowPage(AboutWindowPageViewModel viewModel)
		{
			// The binding context is set before InitializeComponent so bindings declared in the
			// XAML see the view model as soon as they are created.
			BindingContext	= viewModel;
			
			InitializeComponent();

			m_viewModel = viewModel;
			// The field is assigned before subscribing because the handler reads m_viewModel.
			m_viewModel.PropertyChanged += OnViewModelPropertyChanged;
			
			InitializeStoreImages();
			
			// This first sync is needed because no change event fires for the view model's
			// starting values.
			UpdateTopBuildSpan();
		}
		
		public void Open()
		{
			m_viewModel.IsVisible = true;
		}

		private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			try
			{
				if (e.PropertyName == nameof(m_viewModel.IsShownUpdateLink) ||
					e.PropertyName == nameof(m_viewModel.IsShownCheckingUpdate))
				{
					// PropertyChanged may be raised from a background thread, and the span must be
					// updated on the UI thread.
					if (Dispatcher.IsDispatchRequired)
						Dispatcher.Dispatch(UpdateTopBuildSpan);
					else
						UpdateTopBuildSpan();
				}
			}
			catch (Exception exception)
			{
				UILogger.LogError(exception, "Failed on view model property changed in About page");
			}
		}
		
		private void UpdateTopBuildSpan()
		{
			try
			{
				// If both flags are false, the text becomes an empty string and the build text
				// disappears. If either flag is true, the text becomes BuildText.
				TopBuildSpan.Text = m_viewModel.IsShownUpdateLink || m_viewModel.IsShownCheckingUpdate ? m_viewModel.BuildText : "";
			}
			catch (Exception exception)
			{
				UILogger.LogError(exception, "Failed to update span in About page");
			}
		}
		
		private void InitializeStoreImages()
		{
			// GetType() tells the resource lookup which assembly to search, so each constant must
			// match an embedded resource name in that assembly.
			AppStoreLogoImage.Source = ImageSource.FromResource(APP_STORE_LOGO_RESOURCE, GetType());
			GooglePlayLogoImage.Source = ImageSource.FromResource(GOOGLE_PLAY_LOGO_RESOURCE, GetType());
			GooglePlayLogoTextImage.Source = ImageSource.FromResource(GOOGLE_PLAY_LOGO_TEXT_RESOURCE, GetType());
		}
		
		private readonly AboutWindowPageViewModel m_viewModel;
	}
}
