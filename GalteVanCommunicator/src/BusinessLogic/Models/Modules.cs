/*
 * Lists module ids as integer constants. They are plain numbers, not bit flags: TASKS is 4 and
 * PROJECTS is 5, so 5 & 4 is nonzero and masking would confuse them; compare by equality.
 */
namespace GalteVan.Communicator.BusinessLogic.Models
{
    public class Modules
    {
        public const int SERVER = 1;
        public const int HOME = 2;
        public const int TASKS = 4;
        public const int PROJECTS = 5;
        public const int DOCUMENTS = 6;
        public const int EMAIL = 7;
        public const int BOARD = 8;
        public const int CLIENTS = 9;
        public const int CONTACTS = 10;
        public const int TEAM = 11;
        public const int CALENDAR = 12;
        public const int FAQ = 13;
        public const int GRAPH = 14;
        public const int MT4 = 16;
        public const int SEARCH = 17;
        public const int ACCOUNTING = 18;
        public const int CHAT = 19;
        public const int PRODUCTS = 20;
        public const int PROCESSES = 21;
        public const int SERVICEDESK = 22;
        public const int SOCIAL_RELATIONS = 23;
        public const int EBANK = 24;
        public const int REPOTS = 25;
        public const int IMPORT_EXPORT = 26;
        public const int TELEPHONY = 27;
        public const int MONITOR = 28;
        public const int FINTEZA = 29;
        /// <summary>
        /// ADMINISTRATION is 0xffff, that is 65535, far from the others; 3 and 15 belong to no
        /// constant here.
        /// </summary>
        public const int ADMINISTRATION = 0xffff;
    }
}
