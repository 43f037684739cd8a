using System.Collections.ObjectModel;
using System.Windows;

namespace Intel.SmartPinLib.ProfileManager {
    /// <summary>
    /// A collection of ApplicationItems
    /// </summary>
    public class ApplicationItemList : ObservableCollection<ApplicationItem> {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the ApplicationItemList class
        /// </summary>
        public ApplicationItemList() : base() { }

        /// <summary>
        /// Initializes a new instance of the ApplicationItemList class
        /// </summary>
        public ApplicationItemList(ApplicationItemList applicationItemList) : base(applicationItemList.Items) { }
        #endregion
    }
}
