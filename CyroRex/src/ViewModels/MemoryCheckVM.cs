/*
 * Counts live instances per object type in an observable list of MemoryEntry rows, with one extra
 * row that holds managed heap size in megabytes. AddInstance and RemoveInstance change a row's
 * CurrentCount and pass the instance name on to that row. TakeSnapshot first refreshes the heap
 * row and then, for every row, records the change since the previous snapshot. GetCurrentText
 * refreshes the heap row and returns only its value.
 */
using CyroRex.Models.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace CyroRex.ViewModels
{
    public class MemoryCheckVM : INotifyPropertyChanged
    {
        public ObservableCollection<object> SelectedItems
        {
            get
            {
                return selectedItems;
            }
            set
            {
                selectedItems = value;
                OnPropertyChanged("SelectedItems");
            }
        }
        private ObservableCollection<object> selectedItems = new ObservableCollection<object>();

        public ObservableCollection<MemoryEntry> MemoryEntriesList
        {
            get
            {
                return _MemoryEntriesList;
            }
            set
            {
                _MemoryEntriesList = value;
                OnPropertyChanged("MemoryEntriesList");
            }
        }
        private ObservableCollection<MemoryEntry> _MemoryEntriesList = new ObservableCollection<MemoryEntry>();        

        /// <summary>
        /// The first call for a type creates its row with a count of 1, and later calls increment
        /// it, so two calls for "Layer" leave the count at 2. The entry's own AddInstance runs on
        /// both paths.
        /// </summary>
        public void AddInstance(string objectType, string instanceName="")
        {
            //find the memory entry for this object type
            //if none, add one
            var me = MemoryEntriesList.FirstOrDefault(e => e.ObjectType == objectType);
            if (me != null)
                me.CurrentCount++;
            else
            {
                me = new MemoryEntry { ObjectType = objectType, CurrentCount = 1 };
                MemoryEntriesList.Add(me);
            }
            me.AddInstance(instanceName);            
        }

        /// <summary>
        /// An unknown type is ignored. For a known type the count is decremented with no lower
        /// bound, so removing more than was added gives a negative count.
        /// </summary>
        public void RemoveInstance(string objectType, string instanceName="")
        {
            //find the memory entry for this object type
            //if none, do nothing
            var me = MemoryEntriesList.FirstOrDefault(e => e.ObjectType == objectType);
            if (me != null)
            {
                me.CurrentCount--;
                me.RemoveInstance(instanceName);
            }            
        }

        /// <summary>
        /// Each read builds a new collection, so adding to or removing from the result leaves
        /// MemoryEntriesList unchanged, though both hold the same entry objects.
        /// </summary>
        public ObservableCollection<MemoryEntry> MemoryEntries
        {
            get { return new ObservableCollection<MemoryEntry>(MemoryEntriesList); }
        }

        public void TakeSnapshot()
        {
            // The heap row is refreshed before the loop so that its difference is computed along
            // with the type counts.
            TakeMemorySnapshot();
            foreach (MemoryEntry me in MemoryEntriesList)
            {
                // With LastCheckCount 3 and CurrentCount 5, the change is 2 and LastCheckCount
                // becomes 5.
                me.ChangeFromLastCheck = me.CurrentCount - me.LastCheckCount;
                me.LastCheckCount = me.CurrentCount;
            }            
        }
        /// <summary>
        /// This title names the heap row and is also its lookup key, so an AddInstance call using
        /// the same string would change that row.
        /// </summary>
        public const string MemUsageTitleConst = "Memory Usage (MB)";
        public void TakeMemorySnapshot()
        {
            // Passing false does not force a collection first. Integer division truncates, so
            // 2,499,999 bytes gives 2.
            Int64 memorySize =  GC.GetTotalMemory(false)/1000000;
            MemoryEntry memoryEntry = MemoryEntriesList.FirstOrDefault(m => m.ObjectType == MemUsageTitleConst);
            if(memoryEntry == null)
            {
                memoryEntry = new MemoryEntry { ObjectType = MemUsageTitleConst, CurrentCount = memorySize };
                MemoryEntriesList.Add(memoryEntry);
            }
            else
            {
                memoryEntry.CurrentCount = memorySize;
            }

        }
        public string GetCurrentText()
        {
            TakeMemorySnapshot();
            MemoryEntry me = MemoryEntriesList.FirstOrDefault(m => m.ObjectType == MemUsageTitleConst);
            // TakeMemorySnapshot has just ensured the heap row exists, so this returns its count
            // as text.
            return $"{me?.CurrentCount}";
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName]string propName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
