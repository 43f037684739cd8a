/*
 * Holds one profile's name, data size, enabled flag, pinned size and two fill percentages as an
 * item that can be bound to a view and serialized to XML; every setter raises PropertyChanged.
 * Setting PinnedSize derives both percentages from the cache size read once at construction, and
 * the VisualizerPercentFull setter then pushes the percentage, pinned size and cache size to the
 * registry. DisplaySize and DisplaySizeUnits turn ActualSize into a matching number and unit for
 * display. Equality, hashing and the == and != operators look only at the name, ignoring case.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Xml.Serialization;
using Intel.SmartPinLib.Reg;

namespace Intel.SmartPinLib.ProfileManager
{
    [Serializable, XmlRoot]
    public class ProfileInfoItem : INotifyPropertyChanged
    {
        #region "Variables"

        private string _name;
        private UInt64 _actualSize;
        private Boolean _enabled;
        /// <summary>
        /// Denominator for both percentages; a zero value makes PinnedSize set both of them to 0
        /// instead of dividing.
        /// </summary>
        private UInt64 _cacheSize;
        /// <summary>
        /// Both percentage fields are clamped by their setters to the range 0 to 100.
        /// </summary>
        private UInt32 _percentFull;
        private UInt64 _pinnedSize;
        private UInt32 _visualizerPercentFull;

        // Object to control lock in get/set methods
        private object _thisLock = new object();

        #endregion

        #region "Constructors"

        // Constructor
        public ProfileInfoItem() : base()
        {
            // Cache size is a snapshot taken here; percentages computed later use this value even
            // if the real cache size changes.
            _cacheSize = SmartPinClass.GetCacheSize();
        }
        // Constructor
        public ProfileInfoItem(string name) : base()
        {
            _cacheSize = SmartPinClass.GetCacheSize();
            // Goes through the Name setter, so a null, empty or invalid file-name string throws
            // ArgumentException.
            Name = name;
        }
        // Constructor
        public ProfileInfoItem(ProfileInfoItem profileInfoItem) : base()
        {
            // The pinned size and both percentages come from the source's stored values, and
            // setting VisualizerPercentFull writes the registry keys with this copy's sizes.
            _cacheSize = SmartPinClass.GetCacheSize();
            Name = profileInfoItem.Name;
            ActualSize = profileInfoItem.ActualSize;
            Enabled = profileInfoItem.Enabled;
            // Assigned to the field, not the property, so the PinnedSize setter does not recompute
            // the percentages before the source's stored ones are copied on the next lines.
            _pinnedSize = profileInfoItem._pinnedSize;
            PercentFull = profileInfoItem._percentFull;
            VisualizerPercentFull = profileInfoItem._visualizerPercentFull;
        }

        #endregion

        #region "Properties: get, set"

        // Get/set the name.
        public string Name
        {
            get
            {
                return (_name);
            }
            set
            {
                // Make sure a name is present.
                if (value == null || string.IsNullOrEmpty(value)) throw new ArgumentException("The name cannot be null or an empty string.");
                // Make sure no bad characters are in the value.
                char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
                // The name must be usable as a file name; for example "My/Profile" is rejected
                // because '/' is an invalid file-name character.
                if (value.IndexOfAny(invalidChars) != -1) throw new ArgumentException("The name cannot contain any invalid characters.");
                _name = value;
                OnPropertyChanged("Name");
            }
        }
        // Get/set the actual size of the data.
        public UInt64 ActualSize
        {
            get
            {
                return (_actualSize);
            }
            set
            {
                lock (_thisLock)
                {
                    _actualSize = value;
                }
                // DisplaySize and DisplaySizeUnits are derived from _actualSize, so bound views
                // are told to refresh them too.
                OnPropertyChanged("ActualSize");
                OnPropertyChanged("DisplaySize");
                OnPropertyChanged("DisplaySizeUnits");
            }
        }
        /// <summary>
        /// Derived and read-only, so it is left out of the XML.
        /// </summary>
        [XmlIgnore]
        public string DisplaySize
        {
            get
            {
                // Worked values: 50 gives "50"; 512 gives 512/1024 rounded to 2 places, "0.5";
                // 5000 gives 4.88 rounded to 0 places, "5"; 104857600 gives 0.0977 GB rounded to 1
                // place, "0.1".
                double dblSize;
                // 0-99
                if (_actualSize < 100L)
                {
                    dblSize = _actualSize;
                }
                // 100-1023
                else if (_actualSize < 1024L)
                {
                    dblSize = Math.Round(_actualSize / 1024.0, 2);
                }
                // 1024-102399
                else if (_actualSize < 102400L)
                {
                    dblSize = Math.Round(_actualSize / 1024.0, 0);
                }
                // 102400-1048575
                else if (_actualSize < 1048576L)
                {
                    dblSize = Math.Round(_actualSize / 1048576.0, 2);
                }
                // 1048576-104857599
                else if (_actualSize < 104857600L)
                {
                    dblSize = Math.Round(_actualSize / 1048576.0, 0);
                }
                // 104857600 and above
                else
                {
                    dblSize = Math.Round(_actualSize / 1073741824.0, 1);
                }
                // ToString uses the current culture, so the decimal separator can differ between
                // machines.
                return (dblSize.ToString());
            }
        }
        [XmlIgnore]
        public string DisplaySizeUnits
        {
            get
            {
                // The thresholds match those in DisplaySize, so the unit always agrees with the
                // number: under 100 is B, under 102400 is KB, under 104857600 is MB, anything
                // larger is GB.
                string strSizeUnits;
                // 0-99
                if (_actualSize < 100L)
                {
                    strSizeUnits = "B";
                }
                // 100-102399
                else if (_actualSize < 102400L)
                {
                    strSizeUnits = "KB";
                }
                // 102400-104857599
                else if (_actualSize < 104857600L)
                {
                    strSizeUnits = "MB";
                }
                // 104857600 and above
                else
                {
                    strSizeUnits = "GB";
                }
                return (strSizeUnits);
            }
        }
        public Boolean Enabled
        {
            get
            {
                return (_enabled);
            }
            set
            {
                _enabled = value;
                OnPropertyChanged("Enabled");
            }
        }
        // Get/set the percent full.
        [XmlIgnore]
        public UInt32 PercentFull
        {
            get
            {
                return (_percentFull);
            }
            set
            {
                lock (_thisLock)
                {
                    // Values above 100 are stored as 100; for example 150 becomes 100.
                    _percentFull = Math.Min(value, 100);
                }
                OnPropertyChanged("PercentFull");
            }
        }
        /// <summary>
        /// Not XmlIgnore, unlike the percentages, so when an XmlSerializer assigns it during
        /// deserialization the setter recomputes both percentages and writes the registry keys.
        /// </summary>
        public UInt64 PinnedSize
        {
            get
            {
                return (_pinnedSize);
            }
            set
            {
                lock (_thisLock)
                {
                    // The field is stored before the percentages are computed, so the registry
                    // write in VisualizerPercentFull sees the new pinned size.
                    _pinnedSize = value;
                }
                OnPropertyChanged("PinnedSize");
                if (_cacheSize == 0)
                {
                    VisualizerPercentFull = 0;
                }
                else
                {
                    // The division is done in float and truncated; for example pinned 3 and cache
                    // 8 give 37.5, stored as 37, and pinned above the cache size clamps to 100.
                    VisualizerPercentFull = (UInt32)((float)_pinnedSize / _cacheSize * 100);
                }
                if (_cacheSize == 0)
                {
                    PercentFull = 0;
                }
                else
                {
                    PercentFull = (UInt32)((float)_pinnedSize / _cacheSize * 100);
                }
            }
        }
        [XmlIgnore]
        public UInt32 VisualizerPercentFull
        {
            get
            {
                return (_visualizerPercentFull);
            }
            set
            {
                lock (_thisLock)
                {
                    _visualizerPercentFull = Math.Min(value, 100);
                }
                // The registry is written with the clamped value before listeners are notified;
                // this also runs from the copy constructor and from every PinnedSize assignment.
                SmartPinRegistry.SetVisualizerKeys(_visualizerPercentFull, _pinnedSize, _cacheSize);
                OnPropertyChanged("VisualizerPercentFull");
            }
        }

        #endregion

        #region "Events"

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion

        #region "Methods: compare"

        public override bool Equals(object obj)
        {
            // Two items are equal when their names match ignoring case; no other field is
            // compared.
            if (obj == null) return false;
            ProfileInfoItem pinItem = obj as ProfileInfoItem;
            if (pinItem == null)
            {
                return false;
            }
            else
            {
                // False if the names are not equal
                if (string.Compare(this._name, pinItem._name, true) != 0) return false;
                return true;
            }
        }

        public override int GetHashCode()
        {
            // Uppercasing keeps hash codes consistent with the case-insensitive Equals, so "Work"
            // and "WORK" hash alike; requires Name to have been set.
            return this._name.ToUpper().GetHashCode();
        }

        public static bool operator ==(ProfileInfoItem item1, ProfileInfoItem item2)
        {
            // Covers two null references as equal as well as the same instance.
            if (object.ReferenceEquals(item1, item2)) return true;
            // The casts to object keep these null checks from calling this operator again.
            if ((object)item1 == null || (object)item2 == null) return false;
            // False if the names are not equal
            if (string.Compare(item1._name, item2._name, true) != 0) return false;
            return true;
        }

        public static bool operator !=(ProfileInfoItem item1, ProfileInfoItem item2)
        {
            // Defined as the negation of ==, so both operators share the same name rule.
            if (item1 == item2) return false;
            return true;
        }

        #endregion
    }
}
