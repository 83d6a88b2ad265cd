/*
 * Bindable state for one alert banner: visibility, type and message. Each setter raises
 * PropertyChanged, even when the value is unchanged. Show fills in the content and then makes the
 * banner visible, while Hide hides it and then clears the text.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Models;

namespace GalteVan.Communicator.Controls.Alerts;

public class AlertMessageViewModel : INotifyPropertyChanged
{
	private bool m_isVisible;
	private AlertMessageType m_type;
	private string m_message;
	
	public event PropertyChangedEventHandler PropertyChanged;
	
	public AlertMessageViewModel(Command<AlertMessageViewModel> closeMessageCommand)
	{
		CloseMessageCommand       = closeMessageCommand;
		// Manual closing is offered only when a close command is supplied.
		CanBeClosedManually       = closeMessageCommand != null;
	}
	public bool IsVisible
	{
		get => m_isVisible;
		set { m_isVisible = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsVisible")); }
	}
	public AlertMessageType Type
	{
		get => m_type;
		set { m_type = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Type")); }
	}
	public string Message
	{
		get => m_message;
		set { m_message = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Message")); }
	}
	public bool CanBeClosedManually { get; }
	public Command<AlertMessageViewModel> CloseMessageCommand { get; }

	public void Hide()
	{
		IsVisible = false;
		Message   = "";
	}
	public void Show(AlertMessageType type, string message)
	{
		// Content is set before IsVisible, so the new type and text are already in place when the
		// visibility change is announced.
		Type      = type;
		Message   = message;
		IsVisible = true;
	}
	public void Show(string message)
	{
		// The single-argument overload always shows an Error alert.
		Show(AlertMessageType.Error, message);
	}
}
