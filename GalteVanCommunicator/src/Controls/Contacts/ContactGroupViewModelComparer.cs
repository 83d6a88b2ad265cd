using System.Collections.Generic;

namespace GalteVan.Communicator.Controls.Contacts
{
    internal class ContactGroupViewModelComparer : IComparer<ContactGroupViewModel>
    {
        #region Public Methods

        /// <summary>
        /// Favourites always sort first and the catch-all group last; the rest sort by name. Two
        /// groups with the same special id compare as equal.
        /// </summary>
        public int Compare(ContactGroupViewModel x, ContactGroupViewModel y)
        {
            if (x.GroupId == ContactGroupViewModel.DEPARTMENT_ID_FOR_FAVORITES)
            {
                return y.GroupId == ContactGroupViewModel.DEPARTMENT_ID_FOR_FAVORITES ? 0 : -1;
            }

            if (y.GroupId == ContactGroupViewModel.DEPARTMENT_ID_FOR_FAVORITES)
            {
                return 1;
            }

            if (x.GroupId == ContactGroupViewModel.DEPARTMENT_ID_ETC)
            {
                return y.GroupId == ContactGroupViewModel.DEPARTMENT_ID_ETC ? 0 : 1;
            }

            if (y.GroupId == ContactGroupViewModel.DEPARTMENT_ID_ETC)
            {
                return -1;
            }

            // Uses culture-sensitive string comparison; a null GroupName on x throws.
            return x.GroupName.CompareTo(y.GroupName);
        }

        #endregion
    }
}
