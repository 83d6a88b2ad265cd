using GalteVan.Communicator.BusinessLogic.Logging;
#if WINDOWS
using UIDocuments = Microsoft.UI.Xaml.Documents;
#endif

namespace GalteVan.Communicator.Controls.RichText;

/// <summary>
/// Represents new line inside a rich text fragment.
/// </summary>
public class LineBreak : IBaseInlineFragment
{
    public FragmentBlock? ParentBlock { get; private set; }

    /// <summary>
    /// No resources or event subscriptions are held, so there is nothing to release.
    /// </summary>
    public void Dispose()
	{
	}

#if WINDOWS
	/// <summary>
	/// Each call appends a new line break to the given block's paragraph and makes that block the
	/// parent.
	/// </summary>
	public void AddToBlock(FragmentBlock fragmentBlock)
	{
		ParentBlock = fragmentBlock;
        ParentBlock.Paragraph.Inlines.Add(new UIDocuments.LineBreak());
	}
#endif
}
