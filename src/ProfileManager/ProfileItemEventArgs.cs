/*
 * Event data naming a ProfileItem and, optionally, an ApplicationItem, an ApplicationFileItem, or
 * both. Each constructor sets only the values it takes, and the rest stay null, so handlers need
 * to check AppItem and AppFile before use. All three properties are also settable after
 * construction.
 */
using System;

namespace Intel.SmartPinLib.ProfileManager
{
    public class ProfileItemEventArgs : EventArgs
    {
        #region "Variables"

        private ProfileItem _profile;
        private ApplicationItem _appItem;
        private ApplicationFileItem _appFile;

        #endregion

        #region "Constructors"

        public ProfileItemEventArgs() : base() { }
        public ProfileItemEventArgs(ProfileItem profile) : base() { Profile = profile; }
        public ProfileItemEventArgs(ProfileItem profile, ApplicationItem appItem) : base()
        {
            Profile = profile;
            AppItem = appItem;
        }
        /// <summary>
        /// This overload leaves AppItem null even though a file is given.
        /// </summary>
        public ProfileItemEventArgs(ProfileItem profile, ApplicationFileItem appFile) : base()
        {
            Profile = profile;
            AppFile = appFile;
        }
        public ProfileItemEventArgs(ProfileItem profile, ApplicationItem appItem, ApplicationFileItem appFile) : base()
        {
            Profile = profile;
            AppItem = appItem;
            AppFile = appFile;
        }

        #endregion

        #region "Methods: get, set"

        public ProfileItem Profile
        {
            get { return (_profile); }
            set { _profile = value; }
        }
        public ApplicationItem AppItem
        {
            get { return (_appItem); }
            set { _appItem = value; }
        }
        public ApplicationFileItem AppFile
        {
            get { return (_appFile); }
            set { _appFile = value; }
        }

        #endregion
    }
}
