/*
 * Wraps a single integer Count that can only be set at initialization.
 */
namespace GalteVan.Communicator.BusinessLogic.Models
{
    public class GroupCountResult
    {
        public int Count { get; init; }
    }
}
