/*
 * Observable, XML-serializable collection of ProfileInfoItem; the copy constructor builds a
 * separate list that shares the same item objects.
 */
using System;
using System.Collections.ObjectModel;

namespace Intel.SmartPinLib.ProfileManager
{
    [Serializable, System.Xml.Serialization.XmlRoot]
    public class ProfileInfoItemList : ObservableCollection<ProfileInfoItem>
    {
        #region "Constructors"

        public ProfileInfoItemList() : base() { }
        public ProfileInfoItemList(ProfileInfoItemList profileInfoItemList) : base(profileInfoItemList.Items) { }

        #endregion
    }
}
