/*
 * Base for view models whose input form is a runtime-built column of text entries. UIStackLayout
 * holds plain Entry children and horizontal row StackLayouts, each pairing an Entry with a remove
 * button whose parameter is the row's StyleId. AddAdditionalEntry and RemoveEntry add and delete
 * rows by that id, and EnableAddAdditionalEntries toggles the add command against a maximum entry
 * count. Every entry's text change re-evaluates whether SearchCommand is enabled. Derived classes
 * wire the commands in WireCommands and supply the form template through CreateUI.
 */
using System;
using System.Linq;
using CyroRex.Commanding;
using CyroRex.Components;
using Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public abstract class ViewModelWithStackLayoutBase : ViewModelBase
    {
        /// <summary>
        /// Used as the icon of each row's remove button.
        /// </summary>
        protected const string CollapseImage = "Collapse.png";
        public string ExpandImage { get; } = "Expand.png";
        public RelayCommand AddAdditionalEntryCommand { get; protected set; }
        public RelayCommand RemoveEntryCommand { get; protected set; }
        public RelayCommand SearchCommand { get; set; }
        private DataTemplate m_StackLayoutUI;
        /// <summary>
        /// One layout per instance; counting and search checks walk only its direct children and
        /// one level of nested row layouts.
        /// </summary>
        protected readonly StackLayout UIStackLayout = new StackLayout { };

        protected ViewModelWithStackLayoutBase() : base("")
        {

        }

        protected abstract void WireCommands();

        public DataTemplate StackLayoutUI
        {
            get { return m_StackLayoutUI; }
            set
            {
                if (m_StackLayoutUI != value)
                {
                    m_StackLayoutUI = value;
                    OnPropertyChanged(nameof(StackLayoutUI));
                }
            }
        }

        /// <summary>
        /// Runs later on the main thread, clearing all existing rows and entries before the new
        /// template is assigned, so nothing has changed yet when this method returns.
        /// </summary>
        protected void CreateUI(DataTemplate dataTemplate)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                UIStackLayout.Children.Clear();
                StackLayoutUI = dataTemplate;
            });
        }

        private Entry CreateEntry()
        {
            return CreateEntry(false);
        }
        
        /// <summary>
        /// A first entry gets a 40-unit right margin to line up with rows whose 40-wide remove
        /// button sits beside the entry. Every entry made here hooks Entry_TextChanged.
        /// </summary>
        protected virtual Entry CreateEntry(bool isFirstEntry)
        {
            var entry = new Entry
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            if (isFirstEntry)
            {
                // for the remove button
                entry.Margin = new Thickness(0, 0, 40, 5);
            }
            entry.TextChanged += Entry_TextChanged;
            return entry;
        }

        /// <summary>
        /// Adds one more row: an entry with a remove button, held in a StackLayout whose StyleId is
        /// the id the remove button passes to RemoveEntry. A boxed int parameter is the maximum
        /// number of entries, and the add button is re-evaluated against it.
        /// </summary>
        protected virtual void AddAdditionalEntry(object parameter)
        {
            try
            {
                // The shared counter is incremented before use, so each row gets a new id; for
                // example a counter at 7 becomes 8 and the row's StyleId is "8".
                string rowId = (++ApplicationManager.UniqueIdCounter).ToString();
                var row = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    StyleId = rowId
                };
                row.Children.Add(CreateEntry(false));
                // The remove button sends rowId as its parameter, and RemoveEntry matches that
                // string against each row's StyleId.
                row.Children.Add(new ToolButtonControl
                {
                    Image = CollapseImage,
                    WidthRequest = 40,
                    Command = RemoveEntryCommand,
                    CommandParameter = rowId
                });
                UIStackLayout.Children.Add(row);

                // The add button is rechecked only when the parameter is a boxed int; for example
                // a maximum of 3 with three entries present disables it.
                if (parameter is int maxAdditionalEntries)
                {
                    EnableAddAdditionalEntries(maxAdditionalEntries);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error adding entry.");
            }
        }

        protected virtual void RemoveEntry(object parameter)
        {
            try
            {
                // Compares the parameter's string form with each child's StyleId. The loop runs
                // backwards so removing a child does not shift the indexes still to be visited.
                var forParameter = parameter.ToString();
                for (var i = UIStackLayout.Children.Count - 1; i >= 0; i--)
                {
                    // Now remove the parent stacklayout
                    if (UIStackLayout.Children[i] is StackLayout && UIStackLayout.Children[i].StyleId == forParameter)
                    {
                        UIStackLayout.Children.Remove(UIStackLayout.Children[i]);
                    }
                }

                if (parameter is int maxAdditionEntries)
                {
                    // This is page specific; call the overridden method
                    // When adding a new entry, if it has allowed number of additional
                    // entries, we must disable the add button                    
                    EnableAddAdditionalEntries(maxAdditionEntries);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error removing entry.");                
            }
        }

        /// <summary>
        /// Counts direct Entry children plus entries one level down inside row layouts; for example
        /// one top entry and two rows make 3. With a maximum of 3 that disables the add command,
        /// and with 4 it stays enabled.
        /// </summary>
        protected virtual void EnableAddAdditionalEntries(int maxAdditionalEntries)
        {
            int entryCount = 0;
            // Count all the existing entries
            foreach (var childElement in UIStackLayout.Children)
            {
                if (childElement is Entry)
                {
                    entryCount += 1;
                }
                if (childElement is StackLayout sl)
                {
                    // See if this stacklayout has any entries
                    entryCount += sl.Children.OfType<Entry>().Count();
                }
            }

            // Disable the addentry button if we are over the max number
            AddAdditionalEntryCommand.IsEnabled = (entryCount < maxAdditionalEntries);
        }

        private void Entry_TextChanged(object sender, TextChangedEventArgs e)
        {
            EnableSearchButton();
        }

        /// <summary>
        /// Enables search as soon as any entry, direct or inside a row, has text, stopping at the
        /// first one found. Otherwise it disables search.
        /// </summary>
        private void EnableSearchButton()
        {
            try
            {
                if (IsSearchEnabled == false)
                {
                    // This query does not have a search button
                    // e.g., NeighborsQueryViewModel
                    return;
                }

                foreach (var element in UIStackLayout.Children)
                {
                    if (element is Entry e)
                    {
                        if (!string.IsNullOrEmpty(e.Text))
                        {
                            SearchCommand.IsEnabled = true;
                            return;
                        }
                    }
                    if (element is StackLayout sl)
                    {
                        foreach (var slElement in sl.Children)
                        {
                            if (slElement is Entry childEntry && !string.IsNullOrEmpty(childEntry.Text))
                            {
                                SearchCommand.IsEnabled = true;
                                return;
                            }
                        }
                    }
                }
                SearchCommand.IsEnabled = false;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, "Error enabling search button.");                
            }
        }

        /// <summary>
        /// Derived forms without a search button override this to return false, which makes
        /// EnableSearchButton leave SearchCommand untouched.
        /// </summary>
        protected virtual bool IsSearchEnabled { get { return true; } }
    }
}
