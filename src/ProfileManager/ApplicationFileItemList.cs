/*
 * Observable collection of ApplicationFileItem objects that raises change notifications when items
 * are added or removed.
 */
using System.Collections.ObjectModel;

namespace Intel.SmartPinLib.ProfileManager
{
    public class ApplicationFileItemList : ObservableCollection<ApplicationFileItem>
    {
        public ApplicationFileItemList()
            : base()
        {

        }
        /// <summary>
        /// Copies the source list's elements into this new collection, and a null source throws.
        /// </summary>
        public ApplicationFileItemList(ApplicationFileItemList applicationFileItemList)
            : base(applicationFileItemList.Items)
        {

        }
    }
}
