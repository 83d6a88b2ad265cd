/*
 * Carries one mutable string Key for a telephony session.
 */
namespace GalteVan.Communicator.BusinessLogic.Models
{
    public class TelephonySession
    {
        public string Key { get; set; }
    }
}
