namespace Intel.SmartPinLib.ProfileManager
{
  #region Using directives

  using System;
  using System.Diagnostics;
  using System.IO;

  #endregion

  // One file of an application item. Setting Path reads the file's size into ActualSize. LBAData
  // holds the file's pinned sector ranges and is null while the file is not pinned.
  [Serializable]
  public class ApplicationFileItem
  {
    #region Member Fields

    private string _path;
    private bool _enabled = true;
    private ulong _actualSize;
    private byte[] _lbaData;
    private uint _refCount;

    private ApplicationFileItem_OnEnabledChangedEventDelegate _enabledChangedEventHandlers;

    private readonly object _thisLock = new object();

    #endregion

    #region Constructors

    public ApplicationFileItem()
    {
    }

    /// <summary>
    /// Copies the file's values, LBA data included, but not its handlers.
    /// </summary>
    public ApplicationFileItem(ApplicationFileItem appFile)
    {
      _path = appFile._path;
      _enabled = appFile._enabled;
      _actualSize = appFile._actualSize;
      _lbaData = appFile._lbaData;
      _refCount = appFile._refCount;
    }

    #endregion

    #region Public Properties

    public string Path
    {
      get { return _path; }
      set
      {
        _path = value;

        FileInfo fileInfo = new FileInfo(value);
        _actualSize = fileInfo.Exists ? (ulong)fileInfo.Length : 0;
      }
    }

    public string Name
    {
      get { return System.IO.Path.GetFileName(_path); }
    }

    /// <summary>
    /// A change notifies the application item. Enabling a file that holds LBA data reads that
    /// data again from where the file now lies, without pinning; a file that can no longer be
    /// read then holds none.
    /// </summary>
    public bool Enabled
    {
      get { return _enabled; }
      set
      {
        if (_enabled == value)
        {
          return;
        }

        _enabled = value;

        if (_enabled && _lbaData != null)
        {
          _lbaData = GetPresentLBAData();
        }

        if (_enabledChangedEventHandlers != null)
        {
          ApplicationFileItemEventArgs newEvent = new ApplicationFileItemEventArgs(this);

          Delegate[] eventTargets = _enabledChangedEventHandlers.GetInvocationList();
          foreach (ApplicationFileItem_OnEnabledChangedEventDelegate target in eventTargets)
          {
            target(this, newEvent);
          }
        }
      }
    }

    public ulong ActualSize
    {
      get { return _actualSize; }
      set { _actualSize = value; }
    }

    public byte[] LBAData
    {
      get { return _lbaData; }
      set { _lbaData = value; }
    }

    public uint RefCount
    {
      get { return _refCount; }
      set { _refCount = value; }
    }

    #endregion

    #region Public Events

    public event ApplicationFileItem_OnEnabledChangedEventDelegate OnEnabledChangedEvent
    {
      add
      {
        lock (_thisLock)
        {
          _enabledChangedEventHandlers += value;
        }
      }
      remove
      {
        lock (_thisLock)
        {
          _enabledChangedEventHandlers -= value;
        }
      }
    }

    #endregion

    #region Public Methods

    public void Pin()
    {
      byte[] lbaData = null;
      uint unpinned = 0;

      int result = SmartPinClass.PinFileToCache(_path, ref lbaData, ref unpinned, true);
      if (result != 0)
      {
        throw new ApplicationFileItemPinException("The file could not be pinned.", _path, result);
      }

      Debug.Print("[ApplicationFileItem.Pin] \"{0}\" pinned, {1} sectors not taken.", Name, unpinned);
      LBAData = lbaData;
    }

    public void Unpin()
    {
      byte[] lbaData = _lbaData;
      uint unpinned = 0;

      int result = SmartPinClass.RemoveFileFromCache(_path, ref lbaData, ref unpinned, true);
      if (result != 0)
      {
        throw new ApplicationFileItemUnpinException("The file could not be unpinned.", _path, result);
      }

      Debug.Print("[ApplicationFileItem.Unpin] \"{0}\" unpinned.", Name);
      LBAData = null;
    }

    #endregion

    #region Internal Methods

    // The file's present sector ranges, read without pinning, or null when the file can no longer
    // be read.
    internal byte[] GetPresentLBAData()
    {
      byte[] lbaData = null;
      uint unpinned = 0;

      if (SmartPinClass.PinFileToCache(_path, ref lbaData, ref unpinned, false) != 0)
      {
        return null;
      }

      return lbaData;
    }

    #endregion
  }
}
