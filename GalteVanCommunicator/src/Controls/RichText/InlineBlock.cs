namespace GalteVan.Communicator.Controls.RichText
{
	using System;

	/// <summary>
	/// A bordered text or glyph box inside a FragmentBlock: its settings and state on every platform; the WinUI
	/// border it renders into is built in InlineBlock.Windows.cs.
	/// </summary>
	public partial class InlineBlock : IBaseInlineFragment, IDisposable
	{
		#region Fields
		private bool m_isVisible = true;
		private bool m_isGlyph;
		private string m_text;
		#endregion

		#region Properties
		public bool IsVisible
		{
			get => m_isVisible;
			set
			{
				if (m_isVisible != value)
				{
					m_isVisible = value;
					UpdateIsVisibleInternal();
				}
			}
		}

		public string Text
		{
			get => m_text;
			set
			{
				if (m_text != value)
				{
					m_text = value;
					UpdateTextInternal();
				}
			}
		}

		public bool IsGlyph
		{
			get => m_isGlyph;
			set
			{
				if (m_isGlyph != value)
					m_isGlyph = value;
			}
		}

		public Microsoft.Maui.CornerRadius CornerRadius { get; init; }

		public Microsoft.Maui.Thickness Margin { get; set; }

		public Microsoft.Maui.Graphics.Color BackgroundColor { get; init; }

		public Microsoft.Maui.Graphics.Color BorderColor { get; init; }

		public Microsoft.Maui.Graphics.Color TextColor { get; init; }

		public double Width { get; init; }

		public double Height { get; init; }

		public double BorderWidth { get; init; }

		public Microsoft.Maui.Thickness Padding { get; init; }

		public Microsoft.Maui.Primitives.LayoutAlignment HorizontalAlignment { get; init; }

		public Microsoft.Maui.Primitives.LayoutAlignment VerticalAlignment { get; init; }

		public double FontSize { get; init; }

		public string FontFamily { get; init; }

		public Action<InlineBlock> PointerEntered { get; init; }

		public Action<InlineBlock> PointerExited { get; init; }

		public Action<ClickArgs> Clicked { get; init; }

		public FragmentBlock ParentBlock { get; private set; }
		#endregion

		#region Public methods
		public void Dispose()
		{
			DisposeInternal();
		}
		#endregion

		#region Private methods
		// Updates of the WinUI border (InlineBlock.Windows.cs); elsewhere there is no platform view to update.
		partial void UpdateIsVisibleInternal();

		partial void UpdateTextInternal();

		partial void DisposeInternal();
		#endregion
	}
}
