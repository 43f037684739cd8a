namespace Intel.SmartPinLib.ProfileManager
{
  #region Using directives

  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Diagnostics;
  using System.ComponentModel;
  using System.Collections.Specialized;
  using System.ServiceProcess;
  using System.Threading;
  using Intel.SmartPin;

  #endregion

  #region Serialization Attributes

  // Holds one profile's application list plus two tables keyed by file path, so files shared by
  // several apps are sized and unpinned only once. Pin and unpin work runs on separate threads.
  // List changes and pin calls first wait out any running UpdateAppItems pass through
  // StopServiceUpdate.
  [System.SerializableAttribute()]
  [System.Xml.Serialization.XmlRootAttribute()]

  #endregion
  public class ProfileItem : INotifyPropertyChanged
  {
    #region Member Fields

    private ProfileInfoItem _profileInfo;

    private ApplicationItem_OnAddFileEventDelegate _fileAddedEventHandlers;
    private ApplicationItem_OnRemoveFileEventDelegate _fileRemovedEventHandlers;
    private ApplicationFileItem_OnEnabledChangedEventDelegate _fileEnabledChangedEventHandlers;
    private ApplicationFileItem_OnPinEventDelegate _filePinnedEventHandlers;
    private ApplicationFileItem_OnUnpinEventDelegate _fileUnpinnedEventHandlers;
    private ApplicationItem_OnPinEventDelegate _appPinnedEventHandlers;
    private ApplicationItem_OnPinFailureEventDelegate _appPinFailureEventHandlers;
    private ApplicationItem_OnUnpinEventDelegate _appUnpinnedEventHandlers;
    private ApplicationItem_OnUnpinFailureEventDelegate _appUnpinFailureEventHandlers;

    private ProfileItem_OnAddAppItemEventDelegate _appAddedEventHandlers;
    private ProfileItem_OnRemoveAppItemEventDelegate _appRemovedEventHandlers;
    private ProfileItem_OnPinEventDelegate _pinnedEventHandlers;
    private ProfileItem_OnUnpinEventDelegate _unpinnedEventHandlers;
    private ProfileItem_OnUpdateCompleteEventDelegate _updateCompleteEventHandlers;

    private ApplicationItemList _appList;
    /// <summary>
    /// The key is the upper-cased file path; the value is one less than the number of references
    /// (see IncrFileRefCount). Guarded by _thisLock.
    /// </summary>
    private Hashtable _filesRefCounts = new Hashtable();
    /// <summary>
    /// The key is the upper-cased path of a pinned file. The value is its pinned reference count,
    /// either set by IncrPinnedFileRefCount or copied from the file's RefCount.
    /// </summary>
    private Hashtable _pinnedFileRefCounts = new Hashtable();

    /// <summary>
    /// Guards the two tables, the event delegate fields and the two property fields.
    /// </summary>
    private readonly object _thisLock = new object();
    private Thread _updateThread;
    /// <summary>
    /// The mutex is named, so every process that opens "ProfileItemUpdateMutex" shares it, not just
    /// this instance. UpdateAppItems holds it for a whole pass. Mutex ownership belongs to a
    /// thread, so each release must happen on the thread that acquired it.
    /// </summary>
    private Mutex _profileItemUpdateMutex = new Mutex(false, "ProfileItemUpdateMutex");
    /// <summary>
    /// Manual reset, so once set it stays signaled for every WaitOne(0) check until StopUpdate
    /// resets it. Cancellation is cooperative: a pass sees the event only between items.
    /// </summary>
    private ManualResetEvent _exitThreadEvent = new ManualResetEvent(false);

    #endregion

    #region Constructors

    public ProfileItem()
    {
      _profileInfo = new ProfileInfoItem();
      _appList = new ApplicationItemList();

      _appList.CollectionChanged += new NotifyCollectionChangedEventHandler(Applications_CollectionChanged);
    }

    public ProfileItem(string profileName)
    {
      ProfileInfo = new ProfileInfoItem(profileName);
      _appList = new ApplicationItemList();

      _appList.CollectionChanged += new NotifyCollectionChangedEventHandler(Applications_CollectionChanged);
    }

    public ProfileItem(ProfileInfoItem profileInfo)
    {
      ProfileInfo = profileInfo;
      _appList = new ApplicationItemList();

      _appList.CollectionChanged += new NotifyCollectionChangedEventHandler(Applications_CollectionChanged);
    }

    /// <summary>
    /// The source's update thread is joined first, so its list is not copied in the middle of a
    /// pass. Handlers are registered directly because the copied apps never pass through
    /// CollectionChanged, so this copy's file and pinned reference tables start empty. The copy
    /// holds a new list object, so Equals reports it unequal to the source.
    /// </summary>
    public ProfileItem(ProfileItem profileItem)
    {
      // Make sure the profile is not currently updating anything due to a system state change
      if (profileItem._updateThread != null && profileItem._updateThread.IsAlive)
      {
        profileItem._updateThread.Join();
      }

      ProfileInfo = new ProfileInfoItem(profileItem.ProfileInfo);
      Applications = new ApplicationItemList(profileItem.Applications);

      // Need to register our eventhandlers with the new 
      // ApplicationItems.
      foreach (ApplicationItem app in Applications)
      {
        RegisterEventHandlers(app);
      }

      // Hooked only after the list is filled, so copying the apps raises no add events and starts
      // no pin threads.
      _appList.CollectionChanged += new NotifyCollectionChangedEventHandler(Applications_CollectionChanged);
    }

    #endregion

    #region Public Properties

    public ProfileInfoItem ProfileInfo
    {
      get { return _profileInfo; }
      set
      {
        // Null is rejected, so ProfileInfo never becomes null through this setter.
        if (value == null)
        {
          throw new ArgumentNullException("ProfileInfo property cannot be null.");
        }

        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _profileInfo = value;
        }

        // Raised outside the lock, so handlers do not run while it is held.
        OnPropertyChanged("ProfileInfo");
      }
    }

    [System.Xml.Serialization.XmlArray()]
    public ApplicationItemList Applications
    {
      get { return _appList; }
      set
      {
        if (value == null)
        {
          throw new ArgumentNullException("Applications property cannot be null.");
        }

        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _appList = value;
        }

        OnPropertyChanged("Applications");
      }
    }

    #endregion

    #region Public Events

    /// <summary>
    /// Each event keeps its handlers in a private field changed under _thisLock. Raisers copy the
    /// invocation list, so a change made during a firing takes effect on the next one.
    /// </summary>
    public event ApplicationItem_OnAddFileEventDelegate OnAddFileEvent
    {
      add
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _fileAddedEventHandlers += value;
        }
      }
      remove
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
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
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _fileRemovedEventHandlers += value;
        }
      }
      remove
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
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
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _fileEnabledChangedEventHandlers += value;
        }
      }
      remove
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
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
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _filePinnedEventHandlers += value;
        }
      }
      remove
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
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
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _fileUnpinnedEventHandlers += value;
        }
      }
      remove
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _fileUnpinnedEventHandlers -= value;
        }
      }
    }

    public event ApplicationItem_OnPinEventDelegate OnPinAppEvent
    {
      add
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _appPinnedEventHandlers += value;
        }
      }
      remove
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _appPinnedEventHandlers -= value;
        }
      }
    }

    public event ApplicationItem_OnPinFailureEventDelegate OnPinAppFailureEvent
    {
      add
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _appPinFailureEventHandlers += value;
        }
      }
      remove
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _appPinFailureEventHandlers -= value;
        }
      }
    }

    public event ApplicationItem_OnUnpinEventDelegate OnUnpinAppEvent
    {
      add
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _appUnpinnedEventHandlers += value;
        }
      }
      remove
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _appUnpinnedEventHandlers -= value;
        }
      }
    }

    public event ApplicationItem_OnUnpinFailureEventDelegate OnUnpinAppFailureEvent
    {
      add
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _appUnpinFailureEventHandlers += value;
        }
      }
      remove
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _appUnpinFailureEventHandlers -= value;
        }
      }
    }

    public event ProfileItem_OnAddAppItemEventDelegate OnAddAppEvent
    {
      add
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _appAddedEventHandlers += value;
        }
      }
      remove
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _appAddedEventHandlers -= value;
        }
      }
    }

    public event ProfileItem_OnRemoveAppItemEventDelegate OnRemoveAppEvent
    {
      add
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _appRemovedEventHandlers += value;
        }
      }
      remove
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _appRemovedEventHandlers -= value;
        }
      }
    }

    public event ProfileItem_OnPinEventDelegate OnPinEvent
    {
      add
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _pinnedEventHandlers += value;
        }
      }
      remove
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _pinnedEventHandlers -= value;
        }
      }
    }

    public event ProfileItem_OnUnpinEventDelegate OnUnpinEvent
    {
      add
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _unpinnedEventHandlers += value;
        }
      }
      remove
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _unpinnedEventHandlers -= value;
        }
      }
    }

    public event ProfileItem_OnUpdateCompleteEventDelegate OnUpdateCompleteEvent
    {
      add
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _updateCompleteEventHandlers += value;
        }
      }
      remove
      {
        // Scope of the lock is using a try/finally block so the lock always 
        // gets released.
        lock (_thisLock)
        {
          _updateCompleteEventHandlers -= value;
        }
      }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Adds a copy of the given item, not the item itself, so callers must use the returned
    /// instance. An item that compares equal to one already in the list gets that entry back, and
    /// nothing is added. The copy is enabled before it is added, but CollectionChanged then applies
    /// the profile's state, so it ends disabled in a disabled profile.
    /// </summary>
    public ApplicationItem AddApplication(ApplicationItem appOrFileSet)
    {
      if (appOrFileSet == null)
      {
        throw new ArgumentNullException("The application item cannot be null.");
      }

      // Any running update pass is waited out first, so the list does not change under it.
      StopServiceUpdate();

      // Do not add the app item if it already exists in our list of applications
      foreach (ApplicationItem app in Applications)
      {
        if (appOrFileSet == app)
        {
          return app;
        }
      }

      // Create a new app from the given app template
      ApplicationItem appItem = new ApplicationItem(appOrFileSet);
      // Must run before Applications.Add, whose CollectionChanged handler increments the file
      // counts. A file's size is added only while its path is not yet counted, so a shared file is
      // added once.
      UpdateProfileSize(appItem, true /*new ApplicationItem*/);

      // The enabled state of the Application item will be set by
      // the Profile item since that is the state of the Application.
      appItem.Enabled = true;

      #region USERNOTE

      // Do NOT need to locally cache the applications.  The
      // ProfileManager already has a copy of the application item and 
      // will be saved once a CheckPoint is made.

      #endregion

      Applications.Add(appItem);

      return appItem;
    }

    /// <summary>
    /// Unlike the other overload there is no duplicate check, so the same template can be added
    /// more than once. The failure delegate is attached before the item is enabled or added.
    /// </summary>
    public ApplicationItem AddApplication(ApplicationItem appOrFileSet,
      ApplicationItem_OnPinFailureEventDelegate PinFailureDelegate)
    {
      if (appOrFileSet == null)
      {
        throw new ArgumentNullException("The application item cannot be null.");
      }

      StopServiceUpdate();

      // Create a new app from the given app template
      ApplicationItem appItem = new ApplicationItem(appOrFileSet);

      // Created new application item, don't need to verify
      // if the app item already exists in our application list.

      // register the PinFailureEvent delegate
      if (PinFailureDelegate != null)
      {
        appItem.OnPinFailureEvent += PinFailureDelegate;
      }

      UpdateProfileSize(appItem, true /*new ApplicationItem*/);

      // The enabled state of the Application item will be set by
      // the Profile item since that is the state of the Application.
      appItem.Enabled = true;

      #region USERNOTE

      // Do NOT need to locally cache the applications.  The
      // ProfileManager already has a copy of the application item and 
      // will be saved once a CheckPoint is made.

      #endregion

      Applications.Add(appItem);

      return appItem;
    }

    /// <summary>
    /// Only an item already in the list is removed; repeat calls return at once.
    /// </summary>
    public void RemoveApplication(ApplicationItem appOrFileSet)
    {
      if (appOrFileSet == null)
      {
        throw new ArgumentNullException("The application item cannot be null.");
      }

      // Make sure application is in existence before performing removal, this
      // may be called multiple times during the shutdown process.
      if (!Applications.Contains(appOrFileSet))
      {
        return;
      }

      StopServiceUpdate();

      // Must run before Applications.Remove, whose handler decrements the counts. Size is
      // subtracted only for files whose count is 0 here, meaning this app holds the last
      // reference. The subtraction stops at 0 instead of wrapping the unsigned total.
      UpdateProfileSize(appOrFileSet, false /*not new ApplicationItem*/);

      appOrFileSet.Enabled = false;

      #region USERNOTE

      // Do NOT need to refresh the locally cached applications.  The
      // ProfileManager already has a copy of the application item and 
      // will be removed once a CheckPoint is made.

      #endregion

      Applications.Remove(appOrFileSet);
    }

    public void Enable()
    {
      ProfileInfo.Enabled = true;

      // Iterate thru all the applications and make them enabled
      foreach (ApplicationItem appItem in Applications)
      {
        appItem.Enabled = true;
      }
    }

    public void Disable()
    {
      ProfileInfo.Enabled = false;

      // Iterate thru all the application and make them disabled
      foreach (ApplicationItem appItem in Applications)
      {
        appItem.Enabled = false;
      }
    }

    /// <summary>
    /// Returns at once; pinning runs on a foreground thread.
    /// </summary>
    public void Pin()
    {
      Thread thread = new Thread(PinApplications);
      thread.Name = "PinApplications Thread";
      thread.IsBackground = false;
      thread.Start();
    }

    /// <summary>
    /// Runs on the caller's thread and returns after UnPinAll.
    /// </summary>
    public void Unpin()
    {
      UnpinApplications();
    }

    /// <summary>
    /// Returns false if any app fails. Invalid files are collected from every app, whatever that
    /// app's own result.
    /// </summary>
    public bool Validate(out ApplicationItemList invalidApps,
      out ApplicationFileItemList invalidAppFiles)
    {
      bool isValid = true;

      invalidApps = new ApplicationItemList();
      invalidAppFiles = new ApplicationFileItemList();

      ApplicationFileItemList tempInvalidFiles;

      foreach (ApplicationItem appItem in Applications)
      {
        // Validate the app files
        if (!appItem.Validate(out tempInvalidFiles))
        {
          invalidApps.Add(appItem);
          isValid = false;
        }

        // Add all the invalid app files to our invalid apps list
        foreach (ApplicationFileItem appFile in tempInvalidFiles)
        {
          invalidAppFiles.Add(appFile);
        }
      }

      return isValid;
    }

    /// <summary>
    /// Starts one pass. While a pass is alive the call does nothing.
    /// </summary>
    public void StartUpdate()
    {
      // Make sure the thread is not already running
      if (_updateThread != null && _updateThread.IsAlive)
      {
        return;
      }

      InitUpdateThread();

      // Start the thread
      _updateThread.Start();
    }

    /// <summary>
    /// If the mutex is busy, the exit event asks the pass to return at its next check. The blocking
    /// wait then takes the mutex after the pass leaves, and the event is reset so the next pass is
    /// not cancelled at once. Either way this thread owns the mutex on entering the try, so the
    /// single release in finally balances it. The abort happens while the mutex is held, so it
    /// cannot land between the pass's WaitOne and its ReleaseMutex.
    /// </summary>
    public void StopUpdate()
    {
      // Make sure the UpdateAppItems method isn't already 
      // being called.
      if (!_profileItemUpdateMutex.WaitOne(0, false))
      {
        // Set the exit event
        _exitThreadEvent.Set();

        // Wait til the UpdateAppItems method exits
        _profileItemUpdateMutex.WaitOne();

        // Reset the event
        _exitThreadEvent.Reset();
      }

      // Make sure the update thread is not null
      // or alive.
      try
      {
        if (_updateThread != null && _updateThread.IsAlive)
        {
          _updateThread.Abort();
        }
      }
      finally
      {
        // Release the mutex
        _profileItemUpdateMutex.ReleaseMutex();
      }
    }

    #endregion

    #region Protected Methods

    #region Event Handlers

    /// <summary>
    /// Handles every change to the app list. Added apps get this profile's handlers, file counts
    /// and enabled state, and are pinned on a new thread when the profile is enabled. Removed apps
    /// lose their counts, are disabled, and are unpinned on a new thread when the profile is
    /// enabled. A Reset is only logged.
    /// </summary>
    protected void Applications_CollectionChanged(Object sender,
      NotifyCollectionChangedEventArgs e)
    {
      Debug.Assert(e != null);

      // Reset the profile sizes if there's only 1 item remaining
      if (Applications.Count == 1 && e.Action == NotifyCollectionChangedAction.Add)
      {
        // Count is read after the change, so this runs when the first app is added. An app left
        // by a removal keeps its pinned size.
        ProfileInfo.PinnedSize = 0;
      }

      // Create temp lists to hold newly added/old items (if any)
      ApplicationItemList tempNewItems = new ApplicationItemList();
      ApplicationItemList tempOldItems = new ApplicationItemList();

      // Make sure the list of new items is not null since it may have been
      // removed from the profile or is replaced by an existing item.

      #region USERNOTE

      // The application item is only a filter for us.  There is NO DB
      // operations at this level, DB operations can only be performed at
      // the ProfileManager level.  Only the ProfileManager can 
      // cause write thru operations to occur.

      #endregion

      if (e.NewItems != null)
      {
        foreach (ApplicationItem newAppItem in e.NewItems)
        {
          tempNewItems.Add(newAppItem);
        }
      }

      // Make sure the list of old items is not null since it may have been
      // removed from the profile or is replaced by an existing item.

      #region USERNOTE

      // The application item is only a filter for us.  There is NO DB
      // operations at this level, DB operations can only be performed at
      // the ProfileManager level.  Only the ProfileManager can 
      // cause write thru operations to occur.

      #endregion

      if (e.OldItems != null)
      {
        foreach (ApplicationItem oldAppItem in e.OldItems)
        {
          tempOldItems.Add(oldAppItem);
        }
      }

      /**********************************************************************/
      // Pin/Unpin thread methods

      Thread pinThread = new Thread(PinAppItems);
      // Both threads are foreground, so the process keeps running until a started pin or unpin
      // finishes. A thread that is never started is simply discarded.
      pinThread.Name = "PinAppItems Thread";
      pinThread.IsBackground = false;

      Thread unpinThread = new Thread(UnpinAppItems);
      unpinThread.Name = "UnpinAppItems Thread";
      unpinThread.IsBackground = false;

      /**********************************************************************/

      switch (e.Action)
      {
        case NotifyCollectionChangedAction.Add:
          // Make sure there are new items
          if (tempNewItems.Count != 0)
          {
            foreach (ApplicationItem appItem in tempNewItems)
            {
              // Registered before Enabled is set below, so events raised by that change reach this
              // profile's handlers.
              RegisterEventHandlers(appItem);

              // Incr file ref counts
              IncrFileRefCount(appItem);
              // Seeds pinned counts only for enabled files that already carry LBA data and are not
              // yet in the table.
              AddPinnedFileRefCount(appItem);

              // Set the enabled state of the Application item
              // to that of the Profile item since the Application
              // was just added.
              appItem.Enabled = ProfileInfo.Enabled;

              // Fire an event up letting the ProfileItem know we added an app
              if (_appAddedEventHandlers != null)
              {
                ProfileItemEventArgs newEvent = new
                  ProfileItemEventArgs(this, appItem);

                // GetInvocationList returns a snapshot, so handlers added or removed meanwhile do
                // not affect this firing. An exception from one target stops the remaining targets
                // and leaves this method.
                Delegate[] eventTargets = _appAddedEventHandlers.GetInvocationList();
                foreach (ProfileItem_OnAddAppItemEventDelegate target in eventTargets)
                {
                  target(this, newEvent);
                }
              }
            }

            if (ProfileInfo.Enabled)
            {
              pinThread.Start(tempNewItems);
            }
          }
          break;

        case NotifyCollectionChangedAction.Remove:
          if (tempOldItems.Count != 0)
          {
            foreach (ApplicationItem appItem in tempOldItems)
            {
              // Handlers are not unregistered here. OnUnpinAppEventHandler does that once the app
              // reports it is unpinned, so the unpin events still reach this profile.
              DecrFileRefCount(appItem);
              appItem.Enabled = false;

              // Fire an event up letting the ProfileItem know we removed an app
              if (_appRemovedEventHandlers != null)
              {
                ProfileItemEventArgs newEvent = new
                  ProfileItemEventArgs(this, appItem);

                Delegate[] eventTargets = _appRemovedEventHandlers.GetInvocationList();
                foreach (ProfileItem_OnRemoveAppItemEventDelegate target in eventTargets)
                {
                  target(this, newEvent);
                }
              }
            }

            // Only Unpin App items if the Profile item is enabled
            if (ProfileInfo.Enabled)
            {
              unpinThread.Start(tempOldItems);
            }
          }
          break;

        case NotifyCollectionChangedAction.Replace:
          if (tempOldItems.Count != 0)
          {
            foreach (ApplicationItem appItem in tempOldItems)
            {
              DecrFileRefCount(appItem);
              appItem.Enabled = false;

              // Fire an event up letting the ProfileItem know we removed an app
              if (_appRemovedEventHandlers != null)
              {
                ProfileItemEventArgs newEvent = new
                  ProfileItemEventArgs(this, appItem);

                Delegate[] eventTargets = _appRemovedEventHandlers.GetInvocationList();
                foreach (ProfileItem_OnRemoveAppItemEventDelegate target in eventTargets)
                {
                  target(this, newEvent);
                }
              }
            }

            // Only Unpin App items if the Profile item is enabled
            if (ProfileInfo.Enabled)
            {
              unpinThread.Start(tempOldItems);
            }

            // Make sure there are new items
            if (tempNewItems.Count != 0)
            {
              foreach (ApplicationItem appItem in tempNewItems)
              {
                RegisterEventHandlers(appItem);

                // Incr file ref counts
                IncrFileRefCount(appItem);
                AddPinnedFileRefCount(appItem);

                // Set the enabled state of the Application item
                // to that of the Profile item since the Application
                // was just added.
                appItem.Enabled = ProfileInfo.Enabled;

                // Fire an event up letting the ProfileItem know we added an app
                if (_appAddedEventHandlers != null)
                {
                  ProfileItemEventArgs newEvent = new
                    ProfileItemEventArgs(this, appItem);

                  Delegate[] eventTargets = _appAddedEventHandlers.GetInvocationList();
                  foreach (ProfileItem_OnAddAppItemEventDelegate target in eventTargets)
                  {
                    target(this, newEvent);
                  }
                }
              }

              if (ProfileInfo.Enabled)
              {
                // We must be sure that the threads are complete before we start
                // have the system try and pin the apps to the cache, the system
                // is not built to handle this case.
                if (unpinThread.IsAlive)
                {
                  unpinThread.Join();
                }

                pinThread.Start(tempNewItems);
              }
            }
          }
          break;

        case NotifyCollectionChangedAction.Reset:
          Debug.Print("[ProfileItem.Applications_CollectionChanged] Reset case needs code!");
          break;
      }

      string msg = "[ProfileItem.Applications_CollectionChanged] {0}: New Apps count = {1}, New ActualSize = {2}";
      Debug.Print(msg, ProfileInfo.Name, Applications.Count, ProfileInfo.ActualSize);

    } // end Applications_CollectionChanged

    protected void OnAddFileEventHandler(object sender, ApplicationItemEventArgs e)
    {
      Debug.Assert(e != null);

      // In case we get garbage
      if (e.AppFile == null)
      {
        return;
      }

      // The size step must come first, because size is added only while the path is not yet
      // counted.
      UpdateProfileSize(e.AppFile);
      IncrFileRefCount(e.AppFile);

      // Make sure we have registered external event handlers
      // before firing it off.
      if (_fileAddedEventHandlers != null)
      {
        ApplicationItemEventArgs newEvent = new
          ApplicationItemEventArgs(e.App, e.AppFile);

        Delegate[] eventTargets = _fileAddedEventHandlers.GetInvocationList();
        foreach (ApplicationItem_OnAddFileEventDelegate target in eventTargets)
        {
          target(this, newEvent);
        }
      }

      #region USERNOTE

      // Do NOT need to refresh the local applications container AND
      // do NOT need to perform DB writes because this is only called
      // as a result of a new app file/dir wildcard being added to an
      // existing app item within the ProfileConfig dialog.
      // If this is the case, a new app item will be added to the
      // Applications ApplicationItemList which will update the DB
      // at the next CheckPoint.

      #endregion
    }

    protected void OnRemoveFileEventHandler(object sender, ApplicationItemEventArgs e)
    {
      Debug.Assert(e != null);

      // In case we get garbage
      if (e.AppFile == null)
      {
        return;
      }

      // The size step reads the count as it stands before the decrement.
      UpdateProfileSize(e.AppFile, true /*file removed*/);
      DecrFileRefCount(e.AppFile);

      // Make sure we have registered external event handlers
      // before firing it off.
      if (_fileRemovedEventHandlers != null)
      {
        ApplicationItemEventArgs newEvent = new
          ApplicationItemEventArgs(e.App, e.AppFile);

        Delegate[] eventTargets = _fileRemovedEventHandlers.GetInvocationList();
        foreach (ApplicationItem_OnRemoveFileEventDelegate target in eventTargets)
        {
          target(this, newEvent);
        }
      }

      #region USERNOTE

      // Need to refresh the local applications container AND need to
      // perform a DB write because this is only called as a result
      // of an existing app file/dir wildcard being removed from an
      // existing app item within the ProfileConfig dialog AND the
      // app file object is NULL.  This app file will be cached 
      // later from the ProfileManager and will be removed from the
      // DB during the next Apply

      #endregion
    }

    protected void OnFileEnabledChangedEventHandler(object sender,
      ApplicationFileItemEventArgs e)
    {
      Debug.Assert(e != null);

      // In case we get garbage
      if (e.AppFile == null)
      {
        return;
      }

      // The size step runs before the count changes, for the same reason. The file's new Enabled
      // value picks increment or decrement.
      UpdateProfileSize(e.AppFile);

      if (e.AppFile.Enabled)
      {
        IncrFileRefCount(e.AppFile);
      }
      else
      {
        DecrFileRefCount(e.AppFile);
      }

      // Make sure we have registered external event handlers
      // before firing it off.
      if (_fileEnabledChangedEventHandlers != null)
      {
        ApplicationFileItemEventArgs newEvent = new
          ApplicationFileItemEventArgs(e.AppFile);

        Delegate[] eventTargets = _fileEnabledChangedEventHandlers.GetInvocationList();
        foreach (ApplicationFileItem_OnEnabledChangedEventDelegate target in eventTargets)
        {
          target(this, newEvent);
        }
      }
    }

    /// <summary>
    /// Forwarded with new args that carry only the file, with this profile as sender. The failure
    /// handlers below pass the original sender and args on unchanged.
    /// </summary>
    protected void OnPinFileEventHandler(object sender, ApplicationFileItemEventArgs e)
    {
      Debug.Assert(e != null);

      // In case we get garbage
      if (e.AppFile == null)
      {
        return;
      }

      Debug.Assert(!String.IsNullOrEmpty(e.AppFile.Path));
      IncrPinnedFileRefCount(e.AppFile);

      // Make sure we have registered external event handlers
      // before firing it off.
      if (_filePinnedEventHandlers != null)
      {
        ApplicationFileItemEventArgs newEvent = new
          ApplicationFileItemEventArgs(e.AppFile);

        Delegate[] eventTargets = _filePinnedEventHandlers.GetInvocationList();
        foreach (ApplicationFileItem_OnPinEventDelegate target in eventTargets)
        {
          target(this, newEvent);
        }
      }
    }

    private void OnUnpinFileEventHandler(object sender, ApplicationFileItemEventArgs e)
    {
      Debug.Assert(e != null);

      // In case we get garbage
      if (e.AppFile == null)
      {
        return;
      }

      Debug.Assert(!String.IsNullOrEmpty(e.AppFile.Path));
      DecrPinnedFileRefCount(e.AppFile);

      // Make sure we have registered external event handlers
      // before firing it off.
      if (_fileUnpinnedEventHandlers != null)
      {
        ApplicationFileItemEventArgs newEvent = new
          ApplicationFileItemEventArgs(e.AppFile);

        Delegate[] eventTargets = _fileUnpinnedEventHandlers.GetInvocationList();
        foreach (ApplicationFileItem_OnUnpinEventDelegate target in eventTargets)
        {
          target(this, newEvent);
        }
      }
    }

    protected void OnPinAppEventHandler(object sender, ApplicationItemEventArgs e)
    {
      Debug.Assert(e != null);

      // In case we get garbage
      if (e.App == null)
      {
        return;
      }

      Debug.Print("[ProfileItem.OnPinAppEventHandler] \"{0}\" pinned.", e.App.Name);

      // Make sure we have registered external event handlers
      // before firing it off.
      if (_appPinnedEventHandlers != null)
      {
        ApplicationItemEventArgs newEvent = new
          ApplicationItemEventArgs(e.App);

        Delegate[] eventTargets = _appPinnedEventHandlers.GetInvocationList();
        foreach (ApplicationItem_OnPinEventDelegate target in eventTargets)
        {
          target(this, newEvent);
        }
      }
    }

    protected void OnPinAppFailureEventHandler(object sender, ApplicationItemFailureEventArgs e)
    {
      Debug.Assert(e != null);
      Debug.Assert(e.AppFiles != null);

      // After a failed pin, each listed file's size and count are adjusted by its current Enabled
      // state.
      foreach (ApplicationFileItem appFile in e.AppFiles)
      {
        UpdateProfileSize(appFile);

        if (appFile.Enabled)
        {
          IncrFileRefCount(appFile);
        }
        else
        {
          DecrFileRefCount(appFile);
        }
      }

      // Make sure we have registered external event handlers
      // before firing it off.
      if (_appPinFailureEventHandlers != null)
      {
        // Fwd the event onto whoever was registered
        Delegate[] eventTargets = _appPinFailureEventHandlers.GetInvocationList();
        foreach (ApplicationItem_OnPinFailureEventDelegate target in eventTargets)
        {
          target(sender, e);
        }
      }
    }

    /// <summary>
    /// Unregistering also clears both callbacks, so once an app is unpinned it no longer reports
    /// file events to this profile.
    /// </summary>
    protected void OnUnpinAppEventHandler(object sender, ApplicationItemEventArgs e)
    {
      Debug.Assert(e != null);

      // In case we get garbage
      if (e.App == null)
      {
        return;
      }

      Debug.Print("[ProfileItem.OnUnpinAppEventHandler] \"{0}\" unpinned.", e.App.Name);

      // Need to cleanup all the event handlers
      UnregisterEventHandlers(e.App);

      // Make sure we have registered external event handlers
      // before firing it off.
      if (_appUnpinnedEventHandlers != null)
      {
        ApplicationItemEventArgs newEvent = new
          ApplicationItemEventArgs(e.App);

        Delegate[] eventTargets = _appUnpinnedEventHandlers.GetInvocationList();
        foreach (ApplicationItem_OnUnpinEventDelegate target in eventTargets)
        {
          target(this, newEvent);
        }
      }
    }

    protected void OnUnpinAppFailureEventHandler(object sender, ApplicationItemFailureEventArgs e)
    {
      Debug.Assert(e != null);

      // Make sure we have registered external event handlers
      // before firing it off.
      if (_appUnpinFailureEventHandlers != null)
      {
        // Fwd the event onto whoever was registered
        Delegate[] eventTargets = _appUnpinFailureEventHandlers.GetInvocationList();
        foreach (ApplicationItem_OnUnpinFailureEventDelegate target in eventTargets)
        {
          target(sender, e);
        }
      }
    }

    #endregion

    #region Callback methods

    // This method is used as a callback for ApplicationItems to determine if
    // an application file is already pinned to the cache.
    protected byte[] IsFilePinned(ApplicationFileItem appFile)
    {
      Debug.Assert(appFile != null);
      Debug.Assert(!String.IsNullOrEmpty(appFile.Path));

      // Keys in both tables are built with this same ToUpper call, so every lookup must upper-case
      // the path the same way to match.
      string appFilePath = appFile.Path.ToUpper();

      // Early check to see if the app file is pinned or not
      if (!_pinnedFileRefCounts.Contains(appFilePath))
      {
        return null;
      }

      // The table only says the path is pinned somewhere. The LBA data comes from the first app
      // that returns a pinned copy, and null is returned when none does.
      ApplicationFileItem tempAppFile = null;
      foreach (ApplicationItem appItem in Applications)
      {
        tempAppFile = appItem.GetPinnedFile(appFile);

        if (tempAppFile != null)
        {
          break;
        }
      }

      // If file is already pinned, just return the LBA data to the caller
      if (tempAppFile != null)
      {
        return tempAppFile.LBAData;
      }

      // The file isn't pinned, return null
      return null;
    }

    // This method is used as a callback for ApplicationItems to determine if
    // it's safe to unpin the a pinned file.
    protected bool SafeToUnpinFile(ApplicationFileItem appFile)
    {
      Debug.Assert(appFile != null);
      Debug.Assert(!String.IsNullOrEmpty(appFile.Path));

      // The counts read here are those kept by IncrPinnedFileRefCount and DecrPinnedFileRefCount.
      // A path that is absent or at 0 has no other holder, so it may be unpinned.
      string appFilePath = appFile.Path.ToUpper();

      // Early check to see if the app file is pinned or not
      if (!_pinnedFileRefCounts.Contains(appFilePath))
      {
        return true;
      }

      // The file is pinned, check to see if it's safe to unpin it
      uint refCount = (uint)_pinnedFileRefCounts[appFilePath];

      // If the app list file ref count is 0, we're safe to unpin it
      if (refCount == 0)
      {
        Debug.Print("[ProfileItem.SafeToUnpinFile] \"{0}\" safe to unpin.", appFile.Name);
        return true;
      }

      // Do not unpin the file
      Debug.Print("[ProfileItem.SafeToUnpinFile] \"{0}\" NOT safe to unpin.", appFile.Name);
      return false;
    }

    #endregion

    #region Event handler registration/unregistration methods

    // This method is used to register event handlers
    // for a given ApplicationItem
    private void RegisterEventHandlers(ApplicationItem appItem)
    {
      // An exception partway through leaves the handlers attached so far in place, and it is only
      // logged.
      try
      {
        appItem.OnAddFileEvent += new ApplicationItem_OnAddFileEventDelegate(OnAddFileEventHandler);
        appItem.OnRemoveFileEvent += new ApplicationItem_OnRemoveFileEventDelegate(OnRemoveFileEventHandler);
        appItem.OnFileEnabledChangedEvent += new ApplicationFileItem_OnEnabledChangedEventDelegate(
          OnFileEnabledChangedEventHandler);
        appItem.OnPinFileEvent += new ApplicationFileItem_OnPinEventDelegate(OnPinFileEventHandler);
        appItem.OnUnpinFileEvent += new ApplicationFileItem_OnUnpinEventDelegate(OnUnpinFileEventHandler);
        appItem.OnPinEvent += new ApplicationItem_OnPinEventDelegate(OnPinAppEventHandler);
        appItem.OnPinFailureEvent += new ApplicationItem_OnPinFailureEventDelegate(OnPinAppFailureEventHandler);
        appItem.OnUnpinEvent += new ApplicationItem_OnUnpinEventDelegate(OnUnpinAppEventHandler);
        appItem.OnUnpinFailureEvent += new ApplicationItem_OnUnpinFailureEventDelegate(OnUnpinAppFailureEventHandler);
        // The callbacks are assigned rather than added, so an app item serves only the last
        // profile that registered it.
        appItem.SafeToUnpinCallback = new ProfileItemSafeToUnpinFileDelegate(SafeToUnpinFile);
        appItem.IsFilePinnedCallback = new ProfileItemIsFilePinnedDelegate(IsFilePinned);
      }
      catch (Exception e)
      {
        Debug.Print("[ProfileItem.RegisterEventHandlers] Exception: {0} (type ({1})",
          e.Message, e.GetType());
      }
    }

    // This method is used to unregister all event handler
    // methods for a given application item
    private void UnregisterEventHandlers(ApplicationItem appItem)
    {
      try
      {
        // Removing with a new delegate instance works because delegates are matched by target and
        // method.
        appItem.OnAddFileEvent -= new ApplicationItem_OnAddFileEventDelegate(OnAddFileEventHandler);
        appItem.OnRemoveFileEvent -= new ApplicationItem_OnRemoveFileEventDelegate(OnRemoveFileEventHandler);
        appItem.OnFileEnabledChangedEvent -= new ApplicationFileItem_OnEnabledChangedEventDelegate(
          OnFileEnabledChangedEventHandler);
        appItem.OnPinFileEvent -= new ApplicationFileItem_OnPinEventDelegate(OnPinFileEventHandler);
        appItem.OnUnpinFileEvent -= new ApplicationFileItem_OnUnpinEventDelegate(OnUnpinFileEventHandler);
        appItem.OnPinEvent -= new ApplicationItem_OnPinEventDelegate(OnPinAppEventHandler);
        appItem.OnPinFailureEvent -= new ApplicationItem_OnPinFailureEventDelegate(OnPinAppFailureEventHandler);
        appItem.OnUnpinEvent -= new ApplicationItem_OnUnpinEventDelegate(OnUnpinAppEventHandler);
        appItem.OnUnpinFailureEvent -= new ApplicationItem_OnUnpinFailureEventDelegate(OnUnpinAppFailureEventHandler);
        appItem.SafeToUnpinCallback = null;
        appItem.IsFilePinnedCallback = null;
      }
      catch (Exception e)
      {
        Debug.Print("[ProfileItem.UnregisterEventHandlers] Exception: {0} (type ({1})",
          e.Message, e.GetType());
      }
    }

    #endregion

    private void UpdateProfileSize(ApplicationItem appItem, bool isNewAppItem)
    {
      string appFilePath;

      // Iterate thru the appItems files
      foreach (ApplicationFileItem appFile in appItem.Files)
      {
        appFilePath = appFile.Path.ToUpper();

        // Sum up the ActualSize's of the app files
        if (appFile.Enabled)
        {
          // Add app file size if it's a new item OR if 
          // the files ref count is 0
          if (isNewAppItem && !_filesRefCounts.Contains(appFilePath))
          {
            ProfileInfo.ActualSize += appFile.ActualSize;
          }
          else if (!isNewAppItem && _filesRefCounts.Contains(appFilePath) &&
            ((uint)_filesRefCounts[appFilePath] == 0))
          {
            // Subtract app file
            if (ProfileInfo.ActualSize >= appFile.ActualSize)
            {
              ProfileInfo.ActualSize -= appFile.ActualSize;
            }
            else
            {
              ProfileInfo.ActualSize = 0;
            }
          }
        }
      }
    }

    /// <summary>
    /// Called from file events before the matching increment or decrement, because both branches
    /// read the count as it stood before the change. An enabled file not yet counted adds its
    /// ActualSize, and an enabled file removed with a count of 0 takes it out. A disabled file whose
    /// count is 0 triggers a recount.
    /// </summary>
    private void UpdateProfileSize(ApplicationFileItem appFile, bool isRemoved = false)
    {
      string appFilePath = appFile.Path.ToUpper();

      if (appFile.Enabled && !_filesRefCounts.Contains(appFilePath))
      {
        ProfileInfo.ActualSize += appFile.ActualSize;

        Debug.Print("ProfileItem.UpdateProfileSize] ActualSize = {0}, PercentFull = {1}",
          ProfileInfo.ActualSize,
          ProfileInfo.PercentFull);
      }
      else if (isRemoved && appFile.Enabled && _filesRefCounts.Contains(appFilePath) &&
        ((uint)_filesRefCounts[appFilePath] == 0))
      {
        // Subtract app file
        if (ProfileInfo.ActualSize >= appFile.ActualSize)
        {
          ProfileInfo.ActualSize -= appFile.ActualSize;
        }
        else
        {
          ProfileInfo.ActualSize = 0;
        }
      }
      else if (!appFile.Enabled && _filesRefCounts.Contains(appFilePath) &&
        ((uint)_filesRefCounts[appFilePath] == 0))
      {
        // The recount rebuilds the total from the on-disk length of every other counted path and
        // skips files that no longer exist. The comparison ignores case because the keys are
        // upper-cased. Sizes here come from FileInfo.Length rather than ActualSize, so the result
        // can differ from the running sum built while adding.
        ProfileInfo.ActualSize = 0;

        // Recalc the ActualSize of our ProfileItem
        foreach (string filePath in _filesRefCounts.Keys)
        {
          if (String.Compare(filePath, appFile.Path, true) != 0)
          {
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);

            if (fileInfo.Exists)
            {
              ProfileInfo.ActualSize += (ulong)fileInfo.Length;
            }
          }
        }

        Debug.Print("ProfileItem.UpdateProfileSize] ActualSize = {0}, PercentFull = {1}",
          ProfileInfo.ActualSize,
          ProfileInfo.PercentFull);
      }
    }

    private void IncrFileRefCount(ApplicationItem appItem)
    {
      if (appItem == null)
      {
        return;
      }

      foreach (ApplicationFileItem appFile in appItem.Files)
      {
        IncrFileRefCount(appFile);
      }
    }

    private void DecrFileRefCount(ApplicationItem appItem)
    {
      if (appItem == null)
      {
        return;
      }

      foreach (ApplicationFileItem appFile in appItem.Files)
      {
        DecrFileRefCount(appFile);
      }
    }

    // This method increments the ref count in the search hashtable
    // for the given app file item
    private void IncrFileRefCount(ApplicationFileItem appFile)
    {
      if (appFile == null)
      {
        return;
      }

      // should be thread safe
      // Scope of the lock is using a try/finally block so the lock always 
      // gets released.
      lock (_thisLock)
      {
        string appFilePath = appFile.Path.ToUpper();
        uint refCount = 0;

        // Make sure the file is not already in the ProfileItem list.
        // We need this because we can have same files across different
        // apps and we don't know the order we may have to remove them.

        // Add the file ref
        if (!_filesRefCounts.Contains(appFilePath))
        {
          // The first reference is stored as 0, not 1, so the value is always one less than the
          // number of references. Example: a file shared by two apps goes from absent to 0 to 1
          // as both are added, then to 0 and then out of the table as both are dropped.
          _filesRefCounts.Add(appFilePath, refCount);
        }
        else
        {
          refCount = (uint)_filesRefCounts[appFilePath];
          refCount++;
          _filesRefCounts[appFilePath] = refCount;
        }
      }
    }

    // This method decrements the ref count in the search hashtable
    // for the given app file item
    private void DecrFileRefCount(ApplicationFileItem appFile)
    {
      if (appFile == null)
      {
        return;
      }

      // should be thread safe
      lock (_thisLock)
      {
        string appFilePath = appFile.Path.ToUpper();
        uint refCount = 0;

        // Decr the file ref
        if (_filesRefCounts.Contains(appFilePath))
        {
          refCount = (uint)_filesRefCounts[appFilePath];

          // A count of 0 means this was the last reference, so the entry is dropped; a later add
          // starts again at 0.
          if (refCount == 0)
          {
            // If the count is 0 remove it from the system since
            // it's no longer used.
            _filesRefCounts.Remove(appFilePath);
          }
          else
          {
            refCount--;
            _filesRefCounts[appFilePath] = refCount;
          }
        }
      }
    }

    private void AddPinnedFileRefCount(ApplicationItem appItem)
    {
      if (appItem == null)
      {
        return;
      }

      // should be thread safe
      foreach (ApplicationFileItem appFile in appItem.Files)
      {
        lock (_thisLock)
        {
          // Make sure file extension is enabled and not already added as a pinned file.
          string appFilePath = appFile.Path.ToUpper();
          // A path already in the table keeps its existing count, and its size is not added to
          // PinnedSize a second time.
          if (appFile.Enabled && (appFile.LBAData != null) && !_pinnedFileRefCounts.Contains(appFilePath))
          {
            _pinnedFileRefCounts.Add(appFilePath, appFile.RefCount);
            ProfileInfo.PinnedSize += appFile.ActualSize;
          }
        }
      }
    }

    // This method increments the ref count in the search hashtable
    // for the given pinned app file item
    private void IncrPinnedFileRefCount(ApplicationFileItem appFile)
    {
      if (appFile == null)
      {
        return;
      }

      string appFilePath = appFile.Path.ToUpper();
      uint returnRefCount = 0;

      // should be thread safe
      // Scope of the lock is using a try/finally block so the lock always 
      // gets released.
      lock (_thisLock)
      {
        if (appFile.Enabled)
        {
          // Make sure the file is not already in the ProfileItem list
          // because we can have same files across different
          // file sets and they may have different ref counts.

          // Add the file ref's
          if (!_pinnedFileRefCounts.Contains(appFilePath))
          {
            // Calc ref count for the file now since we do not know what other
            // shortcuts also refer to this file, when unpinning files we only
            // have access to one ApplicationFileItem to decrement, so our
            // references will be off.
            foreach (ApplicationItem appItem in Applications)
            {
              // The first pin of a path records how many apps contain the file, not 1, because
              // later unpins arrive through only one of those file items. Example: a file in
              // three apps starts at 3, each unpin takes one off, and the unpin that finds 0
              // removes it.
              if (appItem.FileExists(appFile))
              {
                returnRefCount++;
              }
            }

            _pinnedFileRefCounts.Add(appFilePath, returnRefCount);
            ProfileInfo.PinnedSize += appFile.ActualSize;
            Debug.Print("ProfileItem.IncrPinnedFileRefCount] PinnedSize = {0}, VisualizerPercentFull = {1}",
              ProfileInfo.PinnedSize,
              ProfileInfo.VisualizerPercentFull);
          }
          else
          {
            // Update the ref count so file is back in the cache
            returnRefCount = (uint)_pinnedFileRefCounts[appFilePath];
            returnRefCount++;
            _pinnedFileRefCounts[appFilePath] = returnRefCount;
          }

          // Update the app file with the new ref count
          appFile.RefCount = returnRefCount;
        }
      }

      // Force a redraw during IncrPinnedRefCount, which will also update profile ref counts
      foreach (ApplicationItem appItem in Applications)
      {
        // Every app is told the new count outside the lock, so duplicate items for this file show
        // the same value. For a disabled file the count stays 0 and every app is told 0.
        appItem.UpdateFileRefCount(appFile, returnRefCount);
      }
    }

    // This method decrements the ref count in the search hashtable
    // for the given pinned app file item
    private void DecrPinnedFileRefCount(ApplicationFileItem appFile)
    {
      if (appFile == null)
      {
        return;
      }

      string appFilePath = appFile.Path.ToUpper();
      uint returnRefCount = 0;

      // should be thread safe
      lock (_thisLock)
      {
        // Decr the file ref
        if (_pinnedFileRefCounts.Contains(appFilePath))
        {
          returnRefCount = (uint)_pinnedFileRefCounts[appFilePath];

          // At 0 the path leaves the table and its size leaves PinnedSize, clamped at 0.
          // SafeToUnpinFile answers true both at 0 and once the path is gone.
          if (returnRefCount == 0)
          {
            // If the count is 0 remove it from the search list.
            _pinnedFileRefCounts.Remove(appFilePath);

            // Update the profile stats
            if (ProfileInfo.PinnedSize >= appFile.ActualSize)
            {
              ProfileInfo.PinnedSize -= appFile.ActualSize;
            }
            else
            {
              ProfileInfo.PinnedSize = 0;
            }

            Debug.Print("ProfileItem.DecrPinnedFileRefCount] PinnedSize = {0}, VisualizerPercentFull = {1}",
              ProfileInfo.PinnedSize,
              ProfileInfo.VisualizerPercentFull);
          }
          else
          {
            returnRefCount--;
            _pinnedFileRefCounts[appFilePath] = returnRefCount;
          }
        }
      }

      // Force a redraw during DecrPinnedRefCount, which will also update profile ref counts
      foreach (ApplicationItem appItem in Applications)
      {
        // A path not in the table leaves the count at 0, and every app is told 0.
        appItem.UpdateFileRefCount(appFile, returnRefCount);
      }
    }

    // Pin all applications of the profile, one thread per application
    private void PinApplications()
    {
      // Each app pins on its own foreground thread. OnPinEvent is raised once those threads are
      // started, not once they finish. A disabled profile returns before any thread starts or any
      // event is raised.
      try
      {
        StopServiceUpdate();

        if (!ProfileInfo.Enabled)
        {
          return;
        }

        // Now process the Application elements
        foreach (ApplicationItem app in Applications)
        {
          try
          {
            Thread thread = new Thread(PinAppItem);
            thread.Name = "PinAppItem Thread";
            thread.IsBackground = false;
            thread.Start(app);
          }
          catch (Exception e)
          {
            Debug.Print("[ProfileItem.PinApplications] Exception: {0} (type {1})",
              e.Message, e.GetType());
          }
        }

        Debug.Print("[ProfileItem.PinApplications] Profile \"{0}\" has been pinned.", ProfileInfo.Name);

        // Fire off an event if we have any handlers registered
        if (_pinnedEventHandlers != null)
        {
          ProfileItemEventArgs newEvent = new ProfileItemEventArgs(this);

          Delegate[] eventTargets = _pinnedEventHandlers.GetInvocationList();

          foreach (ProfileItem_OnPinEventDelegate target in eventTargets)
          {
            target(this, newEvent);
          }
        }
      }
      catch (Exception e)
      {
        Debug.Print("[ProfileItem.PinApplications] Exception: {0} (type {1})",
          e.Message, e.GetType());
      }
    }

    private void PinAppItems(object obj)
    {
      try
      {
        ApplicationItemList appItems = obj as ApplicationItemList;

        if (appItems == null)
        {
          return;
        }

        StopServiceUpdate();

        foreach (ApplicationItem app in appItems)
        {
          // A failure for one app is logged, and the remaining apps are still pinned.
          try
          {
            app.Pin();
          }
          catch (Exception e)
          {
            Debug.Print("[ProfileItem.PinAppItems] Exception: {0} (type {1})",
              e.Message, e.GetType());
          }
        }

        Debug.Print("[ProfileItem.PinAppItems] New ActualSize = {0}", ProfileInfo.ActualSize);
      }
      catch (Exception e)
      {
        Debug.Print("[ProfileItem.PinAppItems] Exception: {0} (type {1})",
          e.Message, e.GetType());
      }
    }

    private void PinAppItem(object obj)
    {
      try
      {
        ApplicationItem appItem = obj as ApplicationItem;

        if (appItem == null)
        {
          return;
        }

        StopServiceUpdate();

        try
        {
          appItem.Pin();
        }
        catch (Exception e)
        {
          Debug.Print("[ProfileItem.PinAppItem] Exception: {0} (type {1})",
            e.Message, e.GetType());
        }

        Debug.Print("[ProfileItem.PinAppItem] New ActualSize = {0}", ProfileInfo.ActualSize);
      }
      catch (Exception e)
      {
        Debug.Print("[ProfileItem.PinAppItem] Exception: {0} (type {1})",
          e.Message, e.GetType());
      }
    }

    // Unpin all applications of the profile
    private void UnpinApplications()
    {
      // Pending operations are cancelled, and every file's LBA data and ref count are cleared,
      // before the single UnPinAll call.
      try
      {
        StopServiceUpdate();

        // Iterate thru the app items, doing this to avoid multiple
        // calls to Unpin and Pin file items per each app item
        foreach (ApplicationItem app in Applications)
        {
          app.CancelAllOperations();

          // Clear LBA data and ref counts for each file, 
          // since this could potentially be a LOT of LBAS.
          foreach (ApplicationFileItem appFile in app.Files)
          {
            appFile.LBAData = null;
            appFile.RefCount = 0;
          }
        }

        // Unpin everything from the cache in one call
        SmartPinClass.UnPinAll();

        Debug.Print("[ProfileItem.UnpinApplications] Profile \"{0}\" has been unpinned.", ProfileInfo.Name);

        // Fire off an event if we have any handlers registered
        if (_unpinnedEventHandlers != null)
        {
          ProfileItemEventArgs newEvent = new ProfileItemEventArgs(this);

          Delegate[] eventTargets = _unpinnedEventHandlers.GetInvocationList();

          foreach (ProfileItem_OnUnpinEventDelegate target in eventTargets)
          {
            target(this, newEvent);
          }
        }
      }
      catch (Exception e)
      {
        Debug.Print("[ProfileItem.UnpinApplications] Exception: {0} (type {1})",
          e.Message, e.GetType());
      }
    }

    private void UnpinAppItems(object obj)
    {
      try
      {
        ApplicationItemList appItems = obj as ApplicationItemList;

        if (appItems == null)
        {
          return;
        }

        StopServiceUpdate();

        foreach (ApplicationItem app in appItems)
        {
          try
          {
            app.Unpin();
          }
          catch (Exception e)
          {
            Debug.Print("[ProfileItem.UnpinAppItems] Exception: {0} (type {1})",
              e.Message, e.GetType());
          }
        }

        Debug.Print("[ProfileItem.UnpinAppItems] New ActualSize = {0}", ProfileInfo.ActualSize);
      }
      catch (Exception e)
      {
        Debug.Print("[ProfileItem.UnpinAppItems] Exception: {0} (type {1})",
          e.Message, e.GetType());
      }
    }

    /// <summary>
    ///   This method is the thread method for the period PAPC update call.
    /// </summary>
    private void UpdateAppItems()
    {
      // A pass first disables the files NeedsUpdate reports, then enables them again, then
      // rebuilds the drive's pinned ranges from every app's LBA data. The mutex is held for the
      // whole pass. A return on the exit event skips the update-complete event, but the finally
      // block still releases the mutex.
      try
      {
        if (Applications == null)
        {
          return;
        }

        ApplicationFileItemList invalidFiles = new ApplicationFileItemList();
        ApplicationFileItemList newFiles = new ApplicationFileItemList();

        // Wait on access to the thread until it is safe to proceed
        _profileItemUpdateMutex.WaitOne();

        try
        {
          try
          {
            // Update the file extension status first
            foreach (ApplicationItem appItem in Applications)
            {
              // Check the exit event
              if (_exitThreadEvent.WaitOne(0, false))
              {
                return;
              }

              // Query the app for any bogus files
              if (appItem.NeedsUpdate(out invalidFiles))
              {
                foreach (ApplicationFileItem invalidAppFile in invalidFiles)
                {
                  // Check the exit event
                  if (_exitThreadEvent.WaitOne(0, false))
                  {
                    // No need to release the mutex here, it gets released in
                    // the finally block below.
                    return;
                  }

                  // Disable the files first, the PAPC call is VERY slow when
                  // BAD LBA's are in the list.
                  try
                  {
                    invalidAppFile.Enabled = false;
                  }
                  catch (Exception e)
                  {
                    Debug.Print("[ProfileItem.UpdateAppItems] Exception: {0} (type {1})",
                      e.Message, e.GetType());
                  }

                  // Add them to the list of new files which will be updated after the
                  // bad files have been temporarily disabled
                  newFiles.Add(invalidAppFile);
                }
              }

              invalidFiles.Clear();
            }

            // Updated new updated files
            foreach (ApplicationFileItem appFile in newFiles)
            {
              // Check the exit event
              if (_exitThreadEvent.WaitOne(0, false))
              {
                // No need to release the mutex here, it gets released in
                // the finally block below.
                return;
              }

              // Update the state of the file, which will also update LBA data
              try
              {
                appFile.Enabled = true;
              }
              catch (Exception e)
              {
                Debug.Print("[ProfileItem.UpdateAppItems] Exception: {0} (type {1})",
                  e.Message, e.GetType());
              }
            }
          }
          catch (Exception e)
          {
            Debug.Print("[ProfileItem.UpdateAppItems] Exception: {0} (type {1})",
              e.Message, e.GetType());
          }

          // Update the LBA Ranges
          try
          {
            Collection<READYDRIVE_LBA_RANGE> appItemPinnedLBAs;
            Collection<READYDRIVE_LBA_RANGE> updatedAppItemLBAs = new Collection<READYDRIVE_LBA_RANGE>();

            // Update LBA data
            foreach (ApplicationItem appItem in Applications)
            {
              // Check the exit event
              if (_exitThreadEvent.WaitOne(0, false))
              {
                // No need to release the mutex here, it gets released in
                // the finally block below.
                return;
              }

              appItemPinnedLBAs = appItem.GetLBAData();

              foreach (READYDRIVE_LBA_RANGE lba in appItemPinnedLBAs)
              {
                updatedAppItemLBAs.Add(lba);
              }
            }

            // Update the pinned data
            UpdatePinnedLBAs(updatedAppItemLBAs);
          }
          catch (Exception e)
          {
            Debug.Print("[ProfileItem.UpdateAppItems] Exception: {0} (type {1})",
              e.Message, e.GetType());
          }
        }
        finally
        {
          // Release the mutex
          _profileItemUpdateMutex.ReleaseMutex();
        }

        // Notify who ever is listening that PAPC calls have completed
        // Fire off an event if we have any handlers registered
        if (_updateCompleteEventHandlers != null)
        {
          // Raised after the mutex is released, so handlers that call StopServiceUpdate do not
          // wait on this pass. Handlers run on the update thread.
          ProfileItemEventArgs newEvent = new ProfileItemEventArgs(this);

          Delegate[] eventTargets = _updateCompleteEventHandlers.GetInvocationList();

          foreach (ProfileItem_OnUpdateCompleteEventDelegate target in eventTargets)
          {
            target(this, newEvent);
          }
        }
      }
      catch (ThreadAbortException e)
      {
        // The abort from StopUpdate lands here. The runtime rethrows ThreadAbortException at the
        // end of this catch, so the thread still ends. No other exception type is caught at this
        // level.
        Debug.Print("[ProfileItem.UpdateAppItems] Exception: {0} (type {1})",
          e.Message, e.GetType());
      }
    }

    /// <summary>
    ///   This method updates the pinned list data with the new pinned list
    ///   data generated from the profile items.
    /// </summary>
    /// <param name="profilePinnedLBAs"></param>
    private void UpdatePinnedLBAs(Collection<READYDRIVE_LBA_RANGE> profilePinnedLBAs)
    {
      // Brings the drive's pinned ranges in line with the profile. Ranges present in both lists
      // are left alone, the leftovers in the drive list are unpinned, and then the leftovers in
      // the profile list are pinned. Both lists are changed in place.
      Collection<READYDRIVE_LBA_RANGE> allPinnedLBAs = ProfileItem.GetAllPinnedLBAs();

      // None of lists may be null or an exception will occur, the ProfilePinnedLBAs
      // list will never be null and only need to check allPinnedLBAs.
      if (allPinnedLBAs == null || profilePinnedLBAs == null)
      {
        Debug.Print("[SmartPinService.UpdatePinnedLBAs] Nothing to update");
        return;
      }

      if (_exitThreadEvent.WaitOne(0, false))
      {
        return;
      }

      // Capture any LBAs intersections between the two lists, since we won't
      // have to unpin and pin any of these LBAs.
      Collection<READYDRIVE_LBA_RANGE> matchedLBAs = new Collection<READYDRIVE_LBA_RANGE>();

      // A match needs equal Count, LowerLBA and UpperLBA. Each drive range is matched at most
      // once, because the inner loop breaks on the first hit.
      foreach (READYDRIVE_LBA_RANGE allLBA in allPinnedLBAs)
      {
        foreach (READYDRIVE_LBA_RANGE profileLBA in profilePinnedLBAs)
        {
          // Check the exit event
          if (_exitThreadEvent.WaitOne(0, false))
          {
            return;
          }

          // Do a simple check, so we don't break the cache by unpinning LBAs that
          // are already pinned.
          if ((allLBA.Count == profileLBA.Count) && (allLBA.lba.LowerLBA == profileLBA.lba.LowerLBA) &&
            (allLBA.lba.UpperLBA == profileLBA.lba.UpperLBA))
          {
            // Got a match, record it and fall out of the lower loop and continue iterating
            // thru the AllPinned LBAs.
            matchedLBAs.Add(allLBA);
            break;
          }
        }
      }

      foreach (READYDRIVE_LBA_RANGE matchedLBA in matchedLBAs)
      {
        // Check the exit event
        if (_exitThreadEvent.WaitOne(0, false))
        {
          return;
        }

        // Removing each match from both lists keeps the two passes below away from ranges that are
        // already pinned as wanted.
        allPinnedLBAs.Remove(matchedLBA);
        profilePinnedLBAs.Remove(matchedLBA);
      }

      // Check the exit event
      if (_exitThreadEvent.WaitOne(0, false))
      {
        return;
      }

      uint lbasPending = 0;
      ushort numberOfRanges = 0;
      ushort maxWalkTime = 0;
      ushort maxWalkTimeReached = 0;
      int returnVal;

      // We will unpin the allPinned list first if they have lba data
      if (allPinnedLBAs.Count > 0)
      {
        // Unpinning always runs before pinning. A return on the exit event after the unpin pass
        // leaves the unmatched profile ranges unpinned until a later pass.
        int count = allPinnedLBAs.Count;
        int ndx = 0;
        READYDRIVE_LBA_RANGE[] lbaRanges = new READYDRIVE_LBA_RANGE[count];
        allPinnedLBAs.CopyTo(lbaRanges, 0);

        while (ndx < count)
        {
          // Check the exit event
          if (_exitThreadEvent.WaitOne(0, false))
          {
            return;
          }

          // Ranges are sent in batches of at most 256. Example: 600 ranges go as batches of 256,
          // 256 and 88.
          int lbaRangeCount = Math.Min(256, count - ndx);

          // Per MSDN this should ALWAYS be 256.
          READYDRIVE_LBA_RANGE[] subList = new READYDRIVE_LBA_RANGE[256];
          // The buffer is always 256 entries long. In a short batch the unused tail keeps default
          // values; the batch of 88 carries 168 default entries.
          Array.Copy(lbaRanges, ndx, subList, 0, lbaRangeCount);

          // Begin this call inside a critical section so the thread does not
          // get killed if system is shutting down.  This requirement by PAPC to
          // ensure that the system can unpin all files if it's shutting down.
          Thread.BeginCriticalRegion();
          // A failed batch is only logged. The next batch is still sent, and nothing is retried.
          returnVal = HWInterface.UnPinLBAs(false, true, 4, subList, ref lbasPending, ref numberOfRanges, ref maxWalkTime, ref maxWalkTimeReached);

          if (returnVal == 0)
          {
            Debug.Print("[SmartPinService.UpdatePinnedLBAs] UnPinLBAs failed");
          }
          Thread.EndCriticalRegion();

          ndx += lbaRangeCount;
        }
      }

      // Finally, pin the list LBA elements
      if (profilePinnedLBAs.Count > 0)
      {
        int count = profilePinnedLBAs.Count;
        int ndx = 0;
        READYDRIVE_LBA_RANGE[] lbaRanges = new READYDRIVE_LBA_RANGE[count];
        profilePinnedLBAs.CopyTo(lbaRanges, 0);

        while (ndx < count)
        {
          // Check the exit event
          if (_exitThreadEvent.WaitOne(0, false))
          {
            return;
          }

          int lbaRangeCount = Math.Min(256, count - ndx);

          // Per MSDN this should ALWAYS be 256.
          READYDRIVE_LBA_RANGE[] subList = new READYDRIVE_LBA_RANGE[256];
          Array.Copy(lbaRanges, ndx, subList, 0, lbaRangeCount);

          // Begin this call inside a critical section so the thread does not
          // get killed if system is shutting down.  This requirement by PAPC to
          // ensure that the system can unpin all files if it's shutting down.
          Thread.BeginCriticalRegion();
          // As in the unpin pass, a failed batch is only logged and the loop goes on.
          returnVal = HWInterface.PinLBAs(true, true, 4, subList, ref lbasPending, ref numberOfRanges, ref maxWalkTime, ref maxWalkTimeReached);

          if (returnVal == 0)
          {
            Debug.Print("[SmartPinService.UpdatePinnedLBAs] UnPinLBAs failed");
          }
          Thread.EndCriticalRegion();

          ndx += lbaRangeCount;
        }// end while loop
      }// end if
    }// end UpdatePinnedLBAs

    /// <summary>
    ///   This method returns the all pinned lba ranges.
    /// </summary>
    /// <returns>returns a collection of lba ranges.</returns>
    internal static Collection<READYDRIVE_LBA_RANGE> GetAllPinnedLBAs()
    {
      // Call QueryPinned to get list of LBA ranges and their status
      int returnVal = 1;
      // Pages through the drive's pinned ranges 256 at a time. returnVal starts at 1 so the loop
      // runs at least once. A failed query ends the loop and returns what was gathered so far,
      // which may be an empty list but is never null.
      bool startFromFirst = true;
      uint startLBA = 0;
      ushort startCount = 0;
      ushort queryPinnedOption = 4; // Query to match the first LBA range
      READYDRIVE_LBA_RANGE[] arrLBARanges = new READYDRIVE_LBA_RANGE[256];
      ushort actualCount = 0;
      ushort pendingCount = 0;
      Collection<READYDRIVE_LBA_RANGE> allPinnedLBAs = new Collection<READYDRIVE_LBA_RANGE>();

      while (returnVal != 0)
      {
        returnVal = HWInterface.QueryPinned(startFromFirst, startLBA, startCount, queryPinnedOption,
         arrLBARanges, ref actualCount, ref pendingCount);

        if (returnVal == 0)
        {
          Debug.Print("[ProfileItem.GetAllPinnedLBAs] QueryPinned failed");
          break;
        }

        // This just adds the query items until all the buffer items are scaned
        foreach (READYDRIVE_LBA_RANGE lba in arrLBARanges)
        {
          // An entry whose Count, LowerLBA and UpperLBA are all 0 marks the end of the data and
          // stops both loops. A full page without such an entry leads to another query that
          // continues after the last range.
          if ((lba.Count == 0) && (lba.lba.LowerLBA == 0) && (lba.lba.UpperLBA == 0))
          {
            returnVal = 0;  // reset to exit outer while loop
            startFromFirst = true;
            startLBA = 0;
            startCount = 0;
            break;
          }
          else
          {
            allPinnedLBAs.Add(lba);
            startFromFirst = false;
            // The next query starts after the last range read: at one past its LowerLBA, with its
            // UpperLBA passed as the count argument.
            startLBA = lba.lba.LowerLBA + 1;  // set starting lba in next query...start adjacent to last searched LBA
            startCount = lba.lba.UpperLBA;    // set upper range of lba since count is zero
          }
        }
      }

      return allPinnedLBAs;
    }

    private void InitUpdateThread()
    {
      // Waits for an earlier pass to finish before its Thread object is replaced.
      if (_updateThread != null && _updateThread.IsAlive)
      {
        _updateThread.Join();
      }

      _updateThread = new Thread(UpdateAppItems);
      _updateThread.Name = "UpdateAppItems Thread";
      // Background, unlike the pin threads, so an update pass never keeps the process alive.
      _updateThread.IsBackground = true;
    }

    /// <summary>
    /// Blocks until no update pass holds the mutex, so callers can change the list or pin without a
    /// pass running underneath. If the mutex is free at once, nothing was running and it is
    /// released straight away. Mutex is reentrant, so a thread that already owns it also passes
    /// here.
    /// </summary>
    private void StopServiceUpdate()
    {
      // Check whether the UpdateAppItems thread is currently updating the list
      if (_profileItemUpdateMutex.WaitOne(0, false))
      {
        // We've now acquired the lock which the UpdateAppItems thread won't
        // have so release it and skip to the end
        _profileItemUpdateMutex.ReleaseMutex();

        return;
      }

      // An update is in progress, send the custom command to the service.
      try
      {
        using (ServiceController service = new ServiceController("ITMService"))
        {
          // A pass is running: the custom command 130 is sent to the ITMService service, and the
          // wait below has no timeout. A failure to reach the service is only logged, and the wait
          // still happens.
          service.ExecuteCommand(130);
        }
      }
      catch (Exception e)
      {
        Debug.Print("[ProfileItem.StopServiceUpdate] Exception: {0} (type {1})",
          e.Message, e.GetType());
      }

      // This call will block until the UpdateAppItems releases it's lock
      _profileItemUpdateMutex.WaitOne();

      try
      {
        Debug.Print("[ProfileItem.StopServiceUpdate] Update process stopped.");
      }
      finally
      {
        // Release the mutex
        _profileItemUpdateMutex.ReleaseMutex();
      }
    }

    #endregion

    #region Implementation of INotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string name)
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(name));
      }
    }

    #endregion

    #region Object Members

    /// <summary>
    /// Two profiles are equal when their info items compare equal with == and they share the very
    /// same app list object.
    /// </summary>
    public override bool Equals(Object obj)
    {
      if (obj == null)
      {
        return false;
      }

      ProfileItem item = obj as ProfileItem;
      // The cast to Object makes this a reference null check, so the overloaded == is not called
      // and cannot recurse.
      if ((Object)item == null)
      {
        return false;
      }

      // Compare the class members
      return (_profileInfo == item._profileInfo) &&
        (_appList == item._appList);
    }

    public override int GetHashCode()
    {
      return _profileInfo.GetHashCode() ^ _appList.GetHashCode();
    }

    public static bool operator ==(ProfileItem item1, ProfileItem item2)
    {
      // ReferenceEquals also covers the case where both sides are null.
      if (Object.ReferenceEquals(item1, item2))
      {
        return true;
      }

      if ((Object)item1 == null || (Object)item2 == null)
      {
        return false;
      }

      // Compare the class members
      return (item1._profileInfo == item2._profileInfo) &&
        (item1._appList == item2._appList);
    }

    public static bool operator !=(ProfileItem item1, ProfileItem item2)
    {
      return !(item1 == item2);
    }

    #endregion
  }
}
