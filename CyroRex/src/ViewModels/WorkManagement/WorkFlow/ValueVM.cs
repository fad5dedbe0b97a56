/*
 * Bindable state for one workflow value entry: its text, selection, enabled state, horizontal
 * alignment, count and activity codes. The bound display properties raise change notification
 * through SetProperty, while Id, GlobalId, the requirement flags, ValueSequence and the activity
 * code properties are plain auto-properties with no notification.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace CyroRex.ViewModels.WorkManagement.WorkFlow
{
    public class ValueVM : Models.NotifyBase
    {
        #region PRIVATE VARS

        private string _ActivityDescription = string.Empty;

        private bool _DisplayAddButton;

        private string _CheckBoxText = string.Empty;
        private LayoutOptions _horizontalOptions = LayoutOptions.Center;
        private bool _IsSelected;
        /// <summary>
        /// Enabled by default, so IsDisablerVisible starts false.
        /// </summary>
        private bool _IsEnabled = true;

        private int _Count;

        #endregion PRIVATE VARS

        #region PUBLIC

        public ValueVM() : base("")
        {
        }

        public long Id { get; set; }

        public Guid GlobalId { get; set; }

        public string CheckBoxText
        {
            get => _CheckBoxText;
            set => SetProperty(ref _CheckBoxText, value);
        }

        public bool DisplayAddButton
        {
            get => _DisplayAddButton;
            set => SetProperty(ref _DisplayAddButton, value);
        }

        #endregion PUBLIC

        public bool IsAttachementRequired { get; set; }

        public bool IsFixOnSite { get; set; }

        public LayoutOptions HorizontalOptions
        {
            get => _horizontalOptions;
            set { SetProperty(ref _horizontalOptions, value); }
        }

        public bool IsSelected
        {
            get => _IsSelected;
            set => SetProperty(ref _IsSelected, value);
        }

        public bool IsPhotoRequired { get; set; }


        public bool IsEnabled
        {
            get => _IsEnabled;
            set
            {
                // IsDisablerVisible has no field of its own, so its change is raised here by hand
                // after SetProperty, even when the value did not change; without it, views bound
                // to it would keep the old value.
                SetProperty(ref _IsEnabled, value);
                OnPropertyChanged("IsDisablerVisible");
            }
        }

        public bool IsDisablerVisible => !IsEnabled;

        public string ActivityDescription
        {
            get => _ActivityDescription;
            set => SetProperty(ref _ActivityDescription, value);
        }

        public int Count
        {
            get => _Count;
            set => SetProperty(ref _Count, value);
        }


        /// <summary>
        /// Starts as an empty list so codes can be added without a null check;
        /// AvailableWorkOrderActivityCodes, by contrast, is a single string.
        /// </summary>
        public List<string> SelectedWorkOrderActivityCodes { get; set; } = new List<string>();
        public int ValueSequence { get; set;}

        public string AvailableWorkOrderActivityCodes { get; set; }
    }
}
