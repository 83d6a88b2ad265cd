/*
 * Backs a drop-down for choosing the download folder, offering a remembered custom path, the user
 * downloads folder and an entry that opens a folder picker. Initialize builds the item list from
 * saved settings and selects the first entry. When the view reports a selection change and the
 * change entry is selected, a folder pick is queued as a job. A successful pick stores the path as
 * the custom folder and puts it first in the list, and the selection then returns to index 0.
 * GetSelectedFolder yields null for the user downloads entry and the custom folder for any other
 * entry.
 */
using System.ComponentModel;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using GalteVan.Communicator.BusinessLogic.Services;

namespace GalteVan.Communicator.Controls.Settings;

public class DownloadFolderViewModel : INotifyPropertyChanged
{
	private readonly FolderPickerService m_folderPickerService;
	private readonly Jobs m_jobs;
	private readonly ILogger m_logger;
	private string[] m_items;
	private string m_customFolder;
	private int m_selectedIndex;

	#region Construct/destruct

	public DownloadFolderViewModel( FolderPickerService folderPickerService, Jobs jobs,
		ILogger<DownloadFolderViewModel> logger )
	{
        m_jobs = jobs;
        m_logger = logger;
		// Until Initialize runs, only the two fixed entries exist, so index 0 means the user
		// downloads folder.
		m_items = [USER_DOWNLOADS_FOLDER_TITLE, CHANGE_FOLDER_TITLE];
		m_folderPickerService = folderPickerService;
		SelectedIndexChangedCommand = new Command( OnSelectedIndexChangedCommand );
    }

    #endregion

    #region Public properties

    public string[] Items
	{
		get => m_items;
		set
		{
			m_items = value;
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( nameof( Items ) ) );
		}
	}

	public int SelectedIndex
	{
		get => m_selectedIndex;
		set
		{
			// An equal value raises no notification, so setting 0 while already at 0 stays silent.
			if ( m_selectedIndex != value )
			{
				m_selectedIndex = value;
				PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( nameof( SelectedIndex ) ) );
			}
		}
	}

    public ICommand SelectedIndexChangedCommand { get; }

    public event PropertyChangedEventHandler PropertyChanged;

    #endregion

    #region Public methods

    public void Initialize( ApplicationSettings applicationSettings )
    {
        m_customFolder = applicationSettings.DownloadFolder;
        if ( !string.IsNullOrEmpty( m_customFolder ) )
        {
            Items = [m_customFolder, USER_DOWNLOADS_FOLDER_TITLE, CHANGE_FOLDER_TITLE];
        }
        else
        {
            Items = [USER_DOWNLOADS_FOLDER_TITLE, CHANGE_FOLDER_TITLE];
        }

        SelectedIndex = 0;
    }

	public string GetSelectedFolder()
	{
        // Example: with items [path, downloads, change], index 0 returns path and index 1 returns
        // null.
        return m_items[m_selectedIndex] == USER_DOWNLOADS_FOLDER_TITLE ? null : m_customFolder;
    }

    #endregion

    #region Command handlers

    private void OnSelectedIndexChangedCommand()
    {
        if ( m_items[m_selectedIndex] == CHANGE_FOLDER_TITLE )
        {
            // The pick is queued under the method's name rather than awaited here.
            m_jobs.Add( nameof( SelectDownloadFolderAsync ), SelectDownloadFolderAsync() );
        }
    }

    #endregion

    #region Event handlers

    private void OnFolderChoicePageClosed()
	{
		SelectedIndex = 0;
	}

    #endregion

    #region Other private members

    private const string USER_DOWNLOADS_FOLDER_TITLE = "User downloads folder";
    private const string CHANGE_FOLDER_TITLE = "Change folder...";

    private async Task<string> SelectDownloadFolderAsync()
	{
		try
		{
			// ConfigureAwait(true) resumes on the captured context, so the Items and SelectedIndex
			// updates below run there.
			string folderPath = await m_folderPickerService.PickFolderAsync( string.Empty ).ConfigureAwait( true );
            if ( !string.IsNullOrEmpty( folderPath ) )
			{
                m_customFolder = folderPath;
                Items = [m_customFolder, USER_DOWNLOADS_FOLDER_TITLE, CHANGE_FOLDER_TITLE];
            }

            // Runs whether or not a folder was picked, moving the selection off the change entry.
            SelectedIndex = 0;
        }
		catch ( Exception e )
		{
			// The error is logged and swallowed, and in that case the selection is not reset.
			m_logger.LogError( e, $"Error choosing folder for downloads: { e.Message }" );
		}

		return null;
	}

	#endregion
}
