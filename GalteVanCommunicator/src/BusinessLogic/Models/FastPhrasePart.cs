/*
 * One phrase piece: plain text, or a placeholder when IsPlaceholder is true.
 */
namespace GalteVan.Communicator.BusinessLogic.Models
{
    public class FastPhrasePart
    {
        public bool IsPlaceholder { get; set; }
        public string Text { get; set; }
    }
}
