namespace GalteVan.Communicator.Controls.RichText;

/// <summary>
/// A piece of a FragmentBlock's content (text run, image, inline block or line break); the block disposes its fragments.
/// </summary>
public interface IBaseInlineFragment : IDisposable
{
}
