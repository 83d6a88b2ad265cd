namespace GalteVan.Communicator.Controls.RichText
{
	using System;
	using System.Collections.Generic;
	using GalteVan.Communicator.BusinessLogic.Logging;

	/// <summary>
	/// A paragraph of inline fragments in a RichTextControl: the fragments and the API on every platform; the WinUI
	/// paragraph it renders into is built in FragmentBlock.Windows.cs.
	/// </summary>
	public partial class FragmentBlock : IDisposable
	{
		#region Fields
		private readonly List<IBaseInlineFragment> m_inlineFragments = new List<IBaseInlineFragment>();
		#endregion

		#region Properties
		public IReadOnlyList<IBaseInlineFragment> InlineFragments => m_inlineFragments;

		public RichTextControl RichTextControl { get; private set; }

		public string FontFamily { get; init; }

		public double? FontSize { get; init; }

		public Microsoft.Maui.Thickness Margin { get; init; }

		public double LineHeight { get; init; }

		public Microsoft.Maui.Graphics.Color TextColor { get; init; }

		public InlineImage AvatarImage { get; init; }

		public Microsoft.Maui.Controls.Command<bool> HoverCommand { get; init; }

		public double RenderedHeight => GetRenderedHeight();
		#endregion

		#region Public methods
		public void AddFragment(IBaseInlineFragment fragment)
		{
			try
			{
				m_inlineFragments.Add(fragment);
				AddFragmentInternal(fragment);
			}
			catch (Exception exc)
			{
				UILogger.LogError(exc, $"Failed to add {fragment} into a block");
			}
		}

		public void BeginBatchAdd()
		{
		}

		public void EndBatchAdd()
		{
		}

		public void Clear()
		{
			try
			{
				ClearInternal();
				m_inlineFragments.Clear();
			}
			catch (Exception exc)
			{
				UILogger.LogError(exc, "Failed to clear a block");
			}
		}

		public void Dispose()
		{
			try
			{
				foreach (var inlineFragment in m_inlineFragments)
					inlineFragment.Dispose();
			}
			catch (Exception exc)
			{
				UILogger.LogError(exc, "Failed tp dispose a block");
			}
		}

		public void Remove()
		{
			if (RichTextControl is not null)
			{
				RichTextControl.RemoveBlock(this);
				return;
			}

			RemoveInternal();
		}
		#endregion

		#region Protected methods
		internal void RemoveFromRichTextControl()
		{
			RemoveInternal();
		}
		#endregion

		#region Private methods
		private double GetRenderedHeight()
		{
			double height = 0;
			GetRenderedHeightInternal(ref height);
			return height;
		}

		// Rendering into the WinUI paragraph (FragmentBlock.Windows.cs); elsewhere there is no platform paragraph.
		partial void AddFragmentInternal(IBaseInlineFragment fragment);

		partial void GetRenderedHeightInternal(ref double height);

		partial void ClearInternal();

		partial void RemoveInternal();
		#endregion
	}
}
