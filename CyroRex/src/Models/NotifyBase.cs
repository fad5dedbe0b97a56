using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using static CyroRex.Components.ApplicationManager;

namespace CyroRex.Models
{
    public class NotifyBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Each instance is registered under its runtime type name and instanceName, and the
        /// finalizer removes the same pair. Both must stay identical for the counts to balance.
        /// </summary>
        public NotifyBase(string instanceName = "")
        {
            _InstanceName = instanceName;
            MemoryCheck.AddInstance(this.GetType().Name, instanceName);
        }

        /// <summary>
        /// This runs on the finalizer thread, not the UI thread, and only once the object has been
        /// collected.
        /// </summary>
        ~NotifyBase()
        {
            MemoryCheck.RemoveInstance(this.GetType().Name, _InstanceName);
        }

        #region members
        /// <summary>
        /// The initializer runs before the constructor body, so the constructor's assignment is the
        /// value kept.
        /// </summary>
        private string _InstanceName = string.Empty;
        #endregion

        #region methods
        /// <summary>
        /// Serialize accessing collections in one thread only.
        /// </summary>
        /// <param name="collection">collection accessed in the callback</param>
        protected void ObservableCollectionCallback(IEnumerable collection, object context, Action accessMethod, bool writeAccess)
        {
            //User threads can trigger upon accessing the same ObservableCollection collection (PriorityList
            //is a great example).  This leads to the following error:
            //
            // [NotSupportedException]  "This type of CollectionView does not
            //                           support changes to its 
            //                           SourceCollection from a thread different
            //                           from the Dispatcher thread."
            //
            //This method solves it while preventing deadlock.

            lock (collection)
            {
                // The lock is taken on the collection instance itself, so any other code locking
                // that same instance is serialized with this callback.
                accessMethod?.Invoke();
            }
        }

        /// <summary>
        /// When the value is equal, nothing is stored or raised and the result is false. Otherwise
        /// the value is stored, then onChanged runs, then PropertyChanged.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName]string propertyName = "", Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }
        #endregion

        #region "Events"
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName]string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
