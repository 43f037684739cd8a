/*
 * Observable collection of ProfileItem; the copy constructor makes a new list holding the same
 * item objects.
 */
using System.Collections.ObjectModel;

namespace Intel.SmartPinLib.ProfileManager
{
    public class ProfileItemList : ObservableCollection<ProfileItem>
    {
        #region "Constructors"

        public ProfileItemList() : base() { }
        public ProfileItemList(ProfileItemList profileItemList) : base(profileItemList.Items) { }

        #endregion

    }
}
