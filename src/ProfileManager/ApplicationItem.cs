/*
 * Holds one application or custom file set of a profile and pins or unpins its files one at a
 * time. Pin skips disabled files, takes LBA data from the is-pinned callback when another app
 * already holds a file, and pins the rest. Unpin asks the safe-to-unpin callback before removing
 * each file from the cache. In both, failures are collected, reported through a failure event and
 * then thrown, and a volatile flag lets another thread stop the loop between files. File
 * additions, removals and enabled changes are re-raised as this item's own events, and items
 * compare equal by case-insensitive name.
 */
namespace Intel.SmartPinLib.ProfileManager
{
  #region Using directives

  using System;
  using System.Collections;
  using System.Collections.ObjectModel;
  using System.Collections.Specialized;
  using System.Diagnostics;
  using System.IO;
  using System.Xml.Serialization;
  using Intel.SmartPin;

  #endregion

  // An application or custom file set of a profile: its files, and their pin and unpin. The
  // profile hands in the two callbacks, so files shared with its other apps are pinned once and
  // unpinned only by the last app that holds them.
  [Serializable]
  public class ApplicationItem
  {
    #region Member Fields

    private string _name;
    private ApplicationItemType _type;
    private bool _enabled;
    private ApplicationFileItemList _files = new ApplicationFileItemList();

    /// <summary>
    /// These two callbacks are excluded from XML serialization and from the copy constructor, so a
    /// deserialized or copied item has them null. Its Pin then pins every enabled file itself, and
    /// its Unpin removes every held file without asking.
    /// </summary>
    private ProfileItemSafeToUnpinFileDelegate _safeToUnpinCallback;
    private ProfileItemIsFilePinnedDelegate _isFilePinnedCallback;

    /// <summary>
    /// Each handler field is changed only under _thisLock in the event accessors. Raising reads the
    /// field and calls its invocation list in order without the lock.
    /// </summary>
    private ApplicationItem_OnAddFileEventDelegate _fileAddedEventHandlers;
    private ApplicationItem_OnRemoveFileEventDelegate _fileRemovedEventHandlers;
    private ApplicationFileItem_OnEnabledChangedEventDelegate _fileEnabledChangedEventHandlers;
    private ApplicationFileItem_OnPinEventDelegate _filePinnedEventHandlers;
    private ApplicationFileItem_OnUnpinEventDelegate _fileUnpinnedEventHandlers;
    private ApplicationItem_OnPinEventDelegate _pinnedEventHandlers;
    private ApplicationItem_OnUnpinEventDelegate _unpinnedEventHandlers;
    private ApplicationItem_OnPinFailureEventDelegate _pinFailureEventHandlers;
    private ApplicationItem_OnUnpinFailureEventDelegate _unpinFailureEventHandlers;

    /// <summary>
    /// Set by CancelAllOperations; a running Pin or Unpin looks at it before each file.
    /// </summary>
    private volatile bool _cancelOperations;

    private readonly object _thisLock = new object();

    #endregion

    #region Constructors

    /// <summary>
    /// Hooks the list first, so every file added later, including those the copy constructor adds,
    /// gets its enabled changes forwarded.
    /// </summary>
    public ApplicationItem()
    {
      _files.CollectionChanged += new NotifyCollectionChangedEventHandler(Files_CollectionChanged);
    }

    /// <summary>
    /// Copies the app and its files, LBA data included, but none of its handlers or callbacks.
    /// </summary>
    public ApplicationItem(ApplicationItem appItem)
      : this()
    {
      _name = appItem.Name;
      _type = appItem.Type;
      _enabled = appItem.Enabled;

      foreach (ApplicationFileItem appFile in appItem.Files)
      {
        // Adding the copy goes through Files_CollectionChanged, which hooks it. No OnAddFileEvent
        // reaches anyone, since no handler can be attached yet. The copy holds the same LBA byte
        // array as the original.
        _files.Add(new ApplicationFileItem(appFile));
      }
    }

    #endregion

    #region Public Properties

    public string Name
    {
      get { return _name; }
      set { _name = value; }
    }

    public ApplicationItemType Type
    {
      get { return _type; }
      set { _type = value; }
    }

    /// <summary>
    /// The app's own flag; the files keep theirs.
    /// </summary>
    public bool Enabled
    {
      get { return _enabled; }
      set { _enabled = value; }
    }

    public ApplicationFileItemList Files
    {
      get { return _files; }
    }

    /// <summary>
    /// XmlIgnore keeps XmlSerializer from writing or reading the delegate.
    /// </summary>
    [XmlIgnore]
    public ProfileItemSafeToUnpinFileDelegate SafeToUnpinCallback
    {
      get { return _safeToUnpinCallback; }
      set { _safeToUnpinCallback = value; }
    }

    [XmlIgnore]
    public ProfileItemIsFilePinnedDelegate IsFilePinnedCallback
    {
      get { return _isFilePinnedCallback; }
      set { _isFilePinnedCallback = value; }
    }

    #endregion

    #region Public Events

    /// <summary>
    /// Every event below uses the same locked add and remove pattern over its handler field.
    /// </summary>
    public event ApplicationItem_OnAddFileEventDelegate OnAddFileEvent
    {
      add
      {
        lock (_thisLock)
        {
          _fileAddedEventHandlers += value;
        }
      }
      remove
      {
        lock (_thisLock)
        {
          _fileAddedEventHandlers -= value;
        }
      }
    }

    public event ApplicationItem_OnRemoveFileEventDelegate OnRemoveFileEvent
    {
      add
      {
        lock (_thisLock)
        {
          _fileRemovedEventHandlers += value;
        }
      }
      remove
      {
        lock (_thisLock)
        {
          _fileRemovedEventHandlers -= value;
        }
      }
    }

    public event ApplicationFileItem_OnEnabledChangedEventDelegate OnFileEnabledChangedEvent
    {
      add
      {
        lock (_thisLock)
        {
          _fileEnabledChangedEventHandlers += value;
        }
      }
      remove
      {
        lock (_thisLock)
        {
          _fileEnabledChangedEventHandlers -= value;
        }
      }
    }

    public event ApplicationFileItem_OnPinEventDelegate OnPinFileEvent
    {
      add
      {
        lock (_thisLock)
        {
          _filePinnedEventHandlers += value;
        }
      }
      remove
      {
        lock (_thisLock)
        {
          _filePinnedEventHandlers -= value;
        }
      }
    }

    public event ApplicationFileItem_OnUnpinEventDelegate OnUnpinFileEvent
    {
      add
      {
        lock (_thisLock)
        {
          _fileUnpinnedEventHandlers += value;
        }
      }
      remove
      {
        lock (_thisLock)
        {
          _fileUnpinnedEventHandlers -= value;
        }
      }
    }

    public event ApplicationItem_OnPinEventDelegate OnPinEvent
    {
      add
      {
        lock (_thisLock)
        {
          _pinnedEventHandlers += value;
        }
      }
      remove
      {
        lock (_thisLock)
        {
          _pinnedEventHandlers -= value;
        }
      }
    }

    public event ApplicationItem_OnUnpinEventDelegate OnUnpinEvent
    {
      add
      {
        lock (_thisLock)
        {
          _unpinnedEventHandlers += value;
        }
      }
      remove
      {
        lock (_thisLock)
        {
          _unpinnedEventHandlers -= value;
        }
      }
    }

    public event ApplicationItem_OnPinFailureEventDelegate OnPinFailureEvent
    {
      add
      {
        lock (_thisLock)
        {
          _pinFailureEventHandlers += value;
        }
      }
      remove
      {
        lock (_thisLock)
        {
          _pinFailureEventHandlers -= value;
        }
      }
    }

    public event ApplicationItem_OnUnpinFailureEventDelegate OnUnpinFailureEvent
    {
      add
      {
        lock (_thisLock)
        {
          _unpinFailureEventHandlers += value;
        }
      }
      remove
      {
        lock (_thisLock)
        {
          _unpinFailureEventHandlers -= value;
        }
      }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Pins the enabled files of an enabled app. A file that another app of the profile has
    /// pinned only takes that app's LBA data. Files that fail are reported through
    /// OnPinFailureEvent and an ApplicationItemPinException once the rest are pinned.
    /// </summary>
    public void Pin()
    {
      if (!Enabled)
      {
        return;
      }

      // Resetting here means a CancelAllOperations issued before this call starts has no effect.
      _cancelOperations = false;
      ApplicationFileItemList failedFiles = new ApplicationFileItemList();

      foreach (ApplicationFileItem appFile in Files)
      {
        // Cancelling returns quietly: no failure or completion event and no exception, even if
        // failures were already collected. Files pinned so far keep their LBA data.
        if (_cancelOperations)
        {
          return;
        }

        if (!appFile.Enabled)
        {
          continue;
        }

        ProfileItemIsFilePinnedDelegate isFilePinned = _isFilePinnedCallback;
        // A non-null result is taken as this file's LBA data without calling the device, and no
        // OnPinFileEvent is raised for it.
        byte[] lbaData = (isFilePinned != null) ? isFilePinned(appFile) : null;
        if (lbaData != null)
        {
          appFile.LBAData = lbaData;
          continue;
        }

        try
        {
          // On success this sets LBAData; a non-zero device error arrives as
          // ApplicationFileItemPinException. Any other exception type leaves the loop and skips
          // the events below.
          appFile.Pin();
        }
        catch (ApplicationFileItemPinException e)
        {
          Debug.Print("[ApplicationItem.Pin] \"{0}\" failed, error {1}.", e.FilePath, e.SystemErrorCode);
          failedFiles.Add(appFile);
          continue;
        }

        // Raised only for files that this app pinned itself.
        if (_filePinnedEventHandlers != null)
        {
          ApplicationFileItemEventArgs newEvent = new ApplicationFileItemEventArgs(appFile);

          Delegate[] eventTargets = _filePinnedEventHandlers.GetInvocationList();
          foreach (ApplicationFileItem_OnPinEventDelegate target in eventTargets)
          {
            target(this, newEvent);
          }
        }
      }

      // The failure handlers run before the exception, and OnPinEvent is then never raised. For
      // example, with three enabled files of which one fails, two are pinned, the handlers get a
      // list of one, and the exception carries that same list.
      if (failedFiles.Count != 0)
      {
        if (_pinFailureEventHandlers != null)
        {
          ApplicationItemFailureEventArgs newEvent = new ApplicationItemFailureEventArgs(failedFiles);

          Delegate[] eventTargets = _pinFailureEventHandlers.GetInvocationList();
          foreach (ApplicationItem_OnPinFailureEventDelegate target in eventTargets)
          {
            target(this, newEvent);
          }
        }

        throw new ApplicationItemPinException("Files of the application could not be pinned.", Type, Name, failedFiles);
      }

      if (_pinnedEventHandlers != null)
      {
        ApplicationItemEventArgs newEvent = new ApplicationItemEventArgs(this);

        Delegate[] eventTargets = _pinnedEventHandlers.GetInvocationList();
        foreach (ApplicationItem_OnPinEventDelegate target in eventTargets)
        {
          target(this, newEvent);
        }
      }
    }

    /// <summary>
    /// Lets go of each file that holds LBA data, and takes it out of the cache when the profile
    /// says no other app holds it. Files that fail are reported as for Pin.
    /// </summary>
    public void Unpin()
    {
      // Unpin does not look at the app's or the file's Enabled flag; only held LBA data decides.
      _cancelOperations = false;
      ApplicationFileItemList failedFiles = new ApplicationFileItemList();

      foreach (ApplicationFileItem appFile in Files)
      {
        if (_cancelOperations)
        {
          return;
        }

        // Files that were never pinned, or were already unpinned, are skipped.
        if (appFile.LBAData == null)
        {
          continue;
        }

        // This app lets go of the file.
        OnUnpinFile(appFile);

        // When the callback returns false, the file keeps its LBA data and OnUnpinFileEvent has
        // fired once. A file that really leaves the cache fires it twice, before and after the
        // device call.
        ProfileItemSafeToUnpinFileDelegate safeToUnpin = _safeToUnpinCallback;
        if (safeToUnpin != null && !safeToUnpin(appFile))
        {
          continue;
        }

        try
        {
          // On success this clears LBAData; on failure the data is kept, so a later Unpin tries
          // the file again.
          appFile.Unpin();
        }
        catch (ApplicationFileItemUnpinException e)
        {
          Debug.Print("[ApplicationItem.Unpin] \"{0}\" failed, error {1}.", e.FilePath, e.SystemErrorCode);
          failedFiles.Add(appFile);
          continue;
        }

        // The file has left the cache.
        OnUnpinFile(appFile);
      }

      // Reported as in Pin: the failure handlers first, then the exception, and no OnUnpinEvent.
      if (failedFiles.Count != 0)
      {
        if (_unpinFailureEventHandlers != null)
        {
          ApplicationItemFailureEventArgs newEvent = new ApplicationItemFailureEventArgs(failedFiles);

          Delegate[] eventTargets = _unpinFailureEventHandlers.GetInvocationList();
          foreach (ApplicationItem_OnUnpinFailureEventDelegate target in eventTargets)
          {
            target(this, newEvent);
          }
        }

        throw new ApplicationItemUnpinException("Files of the application could not be unpinned.", Type, Name, failedFiles);
      }

      if (_unpinnedEventHandlers != null)
      {
        ApplicationItemEventArgs newEvent = new ApplicationItemEventArgs(this);

        Delegate[] eventTargets = _unpinnedEventHandlers.GetInvocationList();
        foreach (ApplicationItem_OnUnpinEventDelegate target in eventTargets)
        {
          target(this, newEvent);
        }
      }
    }

    /// <summary>
    /// Only takes effect between files: the file in progress finishes, and the next Pin or Unpin
    /// clears the flag.
    /// </summary>
    public void CancelAllOperations()
    {
      _cancelOperations = true;
    }

    /// <summary>
    /// Returns false when any file does not exist; those files are in invalidFiles.
    /// </summary>
    public bool Validate(out ApplicationFileItemList invalidFiles)
    {
      // Every file is checked whatever its Enabled state; this tests existence only, not the LBA
      // data.
      invalidFiles = new ApplicationFileItemList();

      foreach (ApplicationFileItem appFile in Files)
      {
        if (!File.Exists(appFile.Path))
        {
          invalidFiles.Add(appFile);
        }
      }

      return (invalidFiles.Count == 0);
    }

    /// <summary>
    /// Returns true when an enabled file's LBA data no longer matches where the file lies, or the
    /// file can no longer be read; those files are in invalidFiles.
    /// </summary>
    public bool NeedsUpdate(out ApplicationFileItemList invalidFiles)
    {
      invalidFiles = new ApplicationFileItemList();

      foreach (ApplicationFileItem appFile in Files)
      {
        if (appFile.Enabled && appFile.LBAData != null)
        {
          // This reads the file's current ranges without pinning, or returns null when the file
          // can no longer be read.
          byte[] lbaData = appFile.GetPresentLBAData();

          // Compared byte by byte, so any change to the file's start sector or sector count marks
          // it. For example, a file that grew by one cluster produces a longer array.
          if (lbaData == null || !StructuralComparisons.StructuralEqualityComparer.Equals(lbaData, appFile.LBAData))
          {
            invalidFiles.Add(appFile);
          }
        }
      }

      // The sense is the opposite of Validate: true means there is something to fix.
      return (invalidFiles.Count != 0);
    }

    /// <summary>
    /// The sector ranges held by the enabled files.
    /// </summary>
    public Collection<READYDRIVE_LBA_RANGE> GetLBAData()
    {
      // Ranges are appended file by file in list order, without merging or removing duplicates. A
      // disabled file's data is left out even while it is held.
      Collection<READYDRIVE_LBA_RANGE> lbaRanges = new Collection<READYDRIVE_LBA_RANGE>();

      foreach (ApplicationFileItem appFile in Files)
      {
        if (appFile.Enabled && appFile.LBAData != null)
        {
          foreach (READYDRIVE_LBA_RANGE lba in DefragUtils.BytesToRanges(appFile.LBAData))
          {
            lbaRanges.Add(lba);
          }
        }
      }

      return lbaRanges;
    }

    /// <summary>
    /// This app's file with the same path that holds LBA data, or null.
    /// </summary>
    public ApplicationFileItem GetPinnedFile(ApplicationFileItem appFile)
    {
      foreach (ApplicationFileItem file in Files)
      {
        // Paths are compared ignoring case. The first match that holds LBA data wins, even if an
        // earlier entry with the same path holds none.
        if (String.Compare(file.Path, appFile.Path, true) == 0 && file.LBAData != null)
        {
          return file;
        }
      }

      return null;
    }

    public bool FileExists(ApplicationFileItem appFile)
    {
      foreach (ApplicationFileItem file in Files)
      {
        if (String.Compare(file.Path, appFile.Path, true) == 0)
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Every entry whose path matches ignoring case gets the count, so duplicate entries stay in
    /// step.
    /// </summary>
    public void UpdateFileRefCount(ApplicationFileItem appFile, uint refCount)
    {
      foreach (ApplicationFileItem file in Files)
      {
        if (String.Compare(file.Path, appFile.Path, true) == 0)
        {
          file.RefCount = refCount;
        }
      }
    }

    #endregion

    #region Event Handlers

    // Files entering or leaving the list are reported, and their enabled changes forwarded.
    private void Files_CollectionChanged(Object sender, NotifyCollectionChangedEventArgs e)
    {
      // Removed files are unhooked before new ones are hooked. A replacement therefore moves the
      // handler from the old file to the new one. Unhooking works with a fresh delegate because
      // delegates with the same target and method compare equal.
      if (e.OldItems != null)
      {
        foreach (ApplicationFileItem appFile in e.OldItems)
        {
          appFile.OnEnabledChangedEvent -= new ApplicationFileItem_OnEnabledChangedEventDelegate(OnFileEnabledChangedEventHandler);

          if (_fileRemovedEventHandlers != null)
          {
            ApplicationItemEventArgs newEvent = new ApplicationItemEventArgs(this, appFile);

            Delegate[] eventTargets = _fileRemovedEventHandlers.GetInvocationList();
            foreach (ApplicationItem_OnRemoveFileEventDelegate target in eventTargets)
            {
              target(this, newEvent);
            }
          }
        }
      }

      if (e.NewItems != null)
      {
        foreach (ApplicationFileItem appFile in e.NewItems)
        {
          appFile.OnEnabledChangedEvent += new ApplicationFileItem_OnEnabledChangedEventDelegate(OnFileEnabledChangedEventHandler);

          if (_fileAddedEventHandlers != null)
          {
            ApplicationItemEventArgs newEvent = new ApplicationItemEventArgs(this, appFile);

            Delegate[] eventTargets = _fileAddedEventHandlers.GetInvocationList();
            foreach (ApplicationItem_OnAddFileEventDelegate target in eventTargets)
            {
              target(this, newEvent);
            }
          }
        }
      }
    }

    /// <summary>
    /// Re-raised with this app as sender, so a listener can tell which app's file changed.
    /// </summary>
    private void OnFileEnabledChangedEventHandler(object sender, ApplicationFileItemEventArgs e)
    {
      if (_fileEnabledChangedEventHandlers != null)
      {
        ApplicationFileItemEventArgs newEvent = new ApplicationFileItemEventArgs(e.AppFile);

        Delegate[] eventTargets = _fileEnabledChangedEventHandlers.GetInvocationList();
        foreach (ApplicationFileItem_OnEnabledChangedEventDelegate target in eventTargets)
        {
          target(this, newEvent);
        }
      }
    }

    /// <summary>
    /// Shared by both points in Unpin where a file is let go.
    /// </summary>
    private void OnUnpinFile(ApplicationFileItem appFile)
    {
      if (_fileUnpinnedEventHandlers != null)
      {
        ApplicationFileItemEventArgs newEvent = new ApplicationFileItemEventArgs(appFile);

        Delegate[] eventTargets = _fileUnpinnedEventHandlers.GetInvocationList();
        foreach (ApplicationFileItem_OnUnpinEventDelegate target in eventTargets)
        {
          target(this, newEvent);
        }
      }
    }

    #endregion

    #region Object Members

    /// <summary>
    /// Apps are equal when their names match ignoring case.
    /// </summary>
    public override bool Equals(object obj)
    {
      // Anything that is not an ApplicationItem turns into null here and compares unequal. "Files"
      // and "FILES" compare equal.
      return (this == (obj as ApplicationItem));
    }

    public override int GetHashCode()
    {
      // The name is upper-cased so that names differing only in case hash alike, as equality
      // needs; a null name throws here.
      return _name.ToUpper().GetHashCode();
    }

    public static bool operator ==(ApplicationItem item1, ApplicationItem item2)
    {
      if (object.ReferenceEquals(item1, item2))
      {
        return true;
      }

      // Casting to object avoids calling this operator again. Two items that both have null names
      // reach the compare below and are equal.
      if ((object)item1 == null || (object)item2 == null)
      {
        return false;
      }

      return (string.Compare(item1._name, item2._name, true) == 0);
    }

    public static bool operator !=(ApplicationItem item1, ApplicationItem item2)
    {
      return !(item1 == item2);
    }

    #endregion
  }
}
