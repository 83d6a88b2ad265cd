/*
 * Holds the state of one menu entry: its text, icon and optional sub-entries, plus selection,
 * visibility, border and update-badge flags, each of which raises PropertyChanged only when it
 * actually changes. A click runs ClickedCommand, which reports the item through the ItemClicked
 * callback and then executes ItemCommand with ItemCommandParameter. MenuViewModel assigns the
 * ItemSelected and ItemClicked callbacks when the item array is handed to it.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace GalteVan.Communicator.Controls.Menu;

public class MenuItemViewModel : INotifyPropertyChanged
{
	private bool m_isVisible;
	private bool m_isSelected;
	private bool m_hasBorder;
	private bool m_hasUpdate;
	private FormattedString m_formattedText;

	public MenuItemViewModel()
	{
		// Items start visible, and every other flag starts false.
		m_isVisible = true;
		ClickedCommand = new Command(OnClickedCommand);
	}

	public string Image { get; init; }

	public string Text { get; init; }

	public FormattedString FormattedText
	{
		get => m_formattedText;
		set
		{
			if (value != m_formattedText)
			{
				m_formattedText = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FormattedText)));
			}
		}
	}

	public ICommand ItemCommand { get; init; }

	public object ItemCommandParameter { get; set; }

	public Action<MenuItemPointerEnteredEventArgs> ItemSelected { get; set; }

	public Action<MenuItemViewModel> ItemClicked { get; set; }

	public Command ClickedCommand { get; }

	/// <summary>
	/// When SubItems is null the lifted comparison is false, so both null and an empty array mean
	/// no submenu.
	/// </summary>
	public bool HasSubItems => SubItems?.Length > 0;

	public MenuItemViewModel[] SubItems { get; init; }

	public bool HasBorder
	{
		get => m_hasBorder;
		set
		{
			if (m_hasBorder != value)
			{
				m_hasBorder = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasBorder)));
			}
		}
	}

	public bool HasUpdate
	{
		get => m_hasUpdate;
		set
		{
			if (m_hasUpdate != value)
			{
				m_hasUpdate = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasUpdate)));
			}
		}
	}

	public bool IsSelected
	{
		get => m_isSelected;
		set
		{
			if (m_isSelected != value)
			{
				m_isSelected = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
			}
		}
	}

	public bool IsVisible
	{
		get => m_isVisible;
		set
		{
			if (value != m_isVisible)
			{
				m_isVisible = value;
				PropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(IsVisible)));
			}
		}
	}

	public event PropertyChangedEventHandler PropertyChanged;

	protected void TriggerPropertyChanged(string propertyName)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}

	private void OnClickedCommand(object obj)
	{
		// The owner is notified before the command runs, so MenuViewModel closes the menu before
		// the item's own action executes.
		ItemClicked?.Invoke(this);

		// The command is skipped when it is absent or when CanExecute returns false for the
		// current parameter.
		if (ItemCommand?.CanExecute(ItemCommandParameter) == true)
		{
			ItemCommand?.Execute(ItemCommandParameter);
		}
	}
}
