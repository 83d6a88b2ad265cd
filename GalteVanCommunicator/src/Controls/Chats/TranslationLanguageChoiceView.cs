/*
 * Draws a bordered, shadowed panel that lays the language items of a
 * TranslationLanguageChoiceViewModel into a three-column grid of item views. The model arrives
 * either as the binding context or through the ViewModel bindable property, which forwards its new
 * value into BindingContext. Either way OnBindingContextChanged picks it up and fills the grid.
 * Items run down each column first, then across to the next column.
 */
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls.Shapes;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Logging;

namespace GalteVan.Communicator.Controls.Chats;

internal class TranslationLanguageChoiceView : Border
{
	public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(
		propertyName: nameof(ViewModel),
		returnType: typeof(TranslationLanguageChoiceViewModel),
		declaringType: typeof(TranslationLanguageChoiceView),
		defaultValue: null,
		propertyChanged: ViewModelChanged);

	public TranslationLanguageChoiceViewModel ViewModel
	{
		get => (TranslationLanguageChoiceViewModel)GetValue(ViewModelProperty);
		set => SetValue(ViewModelProperty, value);
	}

	public TranslationLanguageChoiceView()
	{
		try
		{
			BackgroundColor = Application.Current!.Resources.TryGetOrDefault<Color>("TablesSeparator");
			Padding = 1;
			Stroke = Application.Current!.Resources.TryGetOrDefault<Color>("TablesSeparator");
			StrokeShape = new RoundRectangle
			{
				CornerRadius = 2,
				BackgroundColor = Application.Current!.Resources.TryGetOrDefault<Color>("TablesSeparator")
			};
			Shadow = new Shadow { Opacity = 0.12f, Radius = 4, Offset = new Microsoft.Maui.Graphics.Point(0, 2) };
			// With a padding of 1 around a white grid, the separator-coloured background shows as
			// a thin edge.
			m_grid = new Grid
			{
				ColumnDefinitions =
				[
					new ColumnDefinition(GridLength.Auto),
					new ColumnDefinition(GridLength.Auto),
					new ColumnDefinition(GridLength.Auto),
				],
				ColumnSpacing = 12,
				Padding = 8,
				RowSpacing = 12,
				BackgroundColor = Colors.White,
			};

			Content = m_grid;
		}
		catch (Exception exception)
		{
			UILogger.LogError(exception, "Failed to construct translation language choice view");
		}
	}

	protected override void OnBindingContextChanged()
	{
		try
		{
			base.OnBindingContextChanged();

			// A context that is not the expected view model leaves m_viewModel null and the grid
			// untouched.
			m_viewModel = BindingContext as TranslationLanguageChoiceViewModel;

			if (m_viewModel != null)
			{
				FillGrid();
			}
		}
		catch (Exception exception)
		{
			UILogger.LogError(exception, "Failed to set binding context for translation language choice view");
		}
	}

	private static void ViewModelChanged(BindableObject bindable, object? oldValue, object? newValue)
	{
		// Setting BindingContext here triggers OnBindingContextChanged, so assigning ViewModel
		// alone is enough to fill the grid.
		if (bindable is TranslationLanguageChoiceView view)
			view.BindingContext = newValue;
	}

	private void FillGrid()
	{
		// Rows needed to fit every item into three columns: 7 items give ceiling(7/3) = 3 rows,
		// and zero items give zero rows, so no views are added.
		int rowCount = (int)Math.Ceiling(m_viewModel!.Items.Count / (double)ColumnCount);

		for (int i = 0; i < ColumnCount; i++)
		{
			for (int j = 0; j < rowCount; j++)
			{
				// Column-major index: with 3 rows, column 1 row 0 is item 3. Once the index passes
				// the last item the column stops early, so 7 items fill columns of 3, 3 and 1.
				int index = i * rowCount + j;
				if (index >= m_viewModel.Items.Count)
					break;

				var view = new TranslationLanguageChoiceItemView();
				var itemViewModel = m_viewModel.Items[index];
				view.BindingContext = itemViewModel;
				// Grid.Add takes the column before the row.
				m_grid.Add(view, i, j);
			}
		}
	}

	private const int ColumnCount = 3;
	private readonly Grid m_grid;
	private TranslationLanguageChoiceViewModel? m_viewModel;
}
