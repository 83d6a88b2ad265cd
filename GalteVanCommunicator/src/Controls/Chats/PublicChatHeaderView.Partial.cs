/*
 * Shows contact details for a public chat in a chat header and lets the user act on them. Update
 * stores the given ChatInfo, passes it to the nested organization view model, and then either
 * copies the public user's email, phone and IP address into bindable properties and shows the
 * header, or clears them and hides it. The two commands read the stored ChatInfo when clicked, not
 * the displayed properties. Each one queues its async work through Jobs: opening an email link in
 * the browser, or starting a call.
 */
namespace GalteVan.Communicator.Controls.Chats;

using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using System.ComponentModel;
using System.Windows.Input;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Services;

public class PublicChatHeaderViewModel
	: INotifyPropertyChanged
{
	public event PropertyChangedEventHandler? PropertyChanged;

	public PublicChatHeaderViewModel(CallsService callsService, Jobs jobs, ILogger<PublicChatHeaderViewModel> logger, GaltevanUrlService galtevanUrlService)
	{
		m_callsService = callsService;
		m_jobs = jobs;
		m_logger = logger;
		m_galtevanUrlService = galtevanUrlService;

		EmailClickedCommand = new Command(OnEmailClickedCommand);
		PhoneClickedCommand = new Command(OnPhoneClickedCommand);
		ChatOrganizationViewModel = new ChatOrganizationViewModel(m_jobs, m_logger, m_galtevanUrlService);
	}

	public string? Email
	{
		get => m_email;
		private set
		{
			if (m_email != value)
			{
				m_email = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Email)));
			}
		}
	}

	public ICommand EmailClickedCommand { get; }

	public string? Phone
	{
		get => m_phone;
		private set
		{
			if (m_phone != value)
			{
				m_phone = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Phone)));
			}
		}
	}

	public ICommand PhoneClickedCommand { get; }

	public string? IpAddress
	{
		get => m_ipAddress;
		private set
		{
			if (m_ipAddress != value)
			{
				m_ipAddress = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IpAddress)));
			}
		}
	}

	public bool IsVisible
	{
		get => m_isVisible;
		private set
		{
			if (m_isVisible != value)
			{
				m_isVisible = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
			}
		}
	}

	public ChatOrganizationViewModel ChatOrganizationViewModel { get; }

	/// <summary>
	/// Call this again whenever the selected chat changes, because both click commands work from
	/// the ChatInfo saved here.
	/// </summary>
	public void Update(ChatInfo? chatInfo)
	{
		m_chatInfo = chatInfo;
		ChatOrganizationViewModel.Update(chatInfo);

		// Comparing with true sends a null chatInfo to the else branch, so the header is cleared
		// and hidden.
		if (chatInfo?.IsPublic == true)
		{
			Email = chatInfo.PublicUserInfo?.Email;
			Phone = chatInfo.PublicUserInfo?.Phone;
			IpAddress = chatInfo.PublicUserInfo?.IpAddress;
			IsVisible = true;
		}
		else
		{
			Email = null;
			Phone = null;
			IpAddress = null;
			IsVisible = false;
		}
	}

	/// <summary>
	/// Nothing happens when the email is null or empty. Otherwise the link built by
	/// GaltevanUrlService opens through the default browser, as a job named after this method.
	/// </summary>
	private void OnEmailClickedCommand(object? obj)
	{
		string? email = m_chatInfo?.PublicUserInfo.Email;
		if (!string.IsNullOrEmpty(email))
		{
			m_jobs.Add(nameof(PublicChatHeaderViewModel) + "." + nameof(OnEmailClickedCommand), Browser.Default.OpenAsync(m_galtevanUrlService.GetEmailLink(email)));
		}
	}

	private void OnPhoneClickedCommand(object? obj)
	{
		string? phone = m_chatInfo?.PublicUserInfo.Phone;
		// The empty check below runs on the normalized value, so whatever NormalizePhone returns
		// decides whether a call starts.
		phone = PhoneNormalizer.NormalizePhone(phone);

		if (!string.IsNullOrEmpty(phone))
		{
			m_jobs.Add(nameof(PublicChatHeaderViewModel) + "." + nameof(OnPhoneClickedCommand), m_callsService.StartCallAsync(phone));
		}
	}

    private readonly CallsService m_callsService;
	private readonly Jobs m_jobs;
	private readonly ILogger m_logger;
	private readonly GaltevanUrlService m_galtevanUrlService;

	private string? m_email;
	private string? m_phone;
	private string? m_ipAddress;
	private bool m_isVisible;

	/// <summary>
	/// The last value passed to Update, which may be null. Only the click commands read it.
	/// </summary>
	private ChatInfo? m_chatInfo;
}
