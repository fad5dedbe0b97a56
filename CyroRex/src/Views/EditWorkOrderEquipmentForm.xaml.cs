using CyroRex.Commanding;
using CyroRex.Components;
using CyroRex.Models.WorkManagement;
using Syncfusion.SfDataGrid.XForms;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditWorkOrderEquipmentForm : EFWindowControl
    {
        #region - Private Members -

        #region - Equipment Properties -

        /// <summary>
        /// These backing fields hold the form's edits. Nothing reaches the equipment object until
        /// Save.
        /// </summary>
        private string _equipmentId;
        private string _description;
        private DateTime _startDate;
        private DateTime _finishDate;
        private double _unitsRequired;
        private double _hoursRequired;

        #endregion

        #region - Other Private Members -

        //The current equipment object
        private WorkOrderEquipment m_CurrentEquipment;

        // The max ID for the equipment
        private int m_MaxId;

        //The use type to determine whether 
        //it's new equipment or is being edited
        private UseType m_UseType;

        #endregion

        #endregion

        #region - Enumerations -

        /// <summary>
        /// Signifies the use the user has systems whether use or edit the  equipment.
        /// </summary>
        public enum UseType
        {
            /// <summary>
            /// UseEquipment adds a new actual-cost entry under the equipment. EditEquipment
            /// overwrites the passed equipment's dates, hours and units in place.
            /// </summary>
            UseEquipment,
            EditEquipment
        }

        #endregion

        #region - Properties & Bindings -

        /// <summary>
        /// Gets the task to obtain for the page closed.
        /// </summary>
        /// <value>
        /// The page closed task.
        /// </value>
        public Task<bool> PageClosedTask
        {
            // Throws once the window has completed, because every completion path sets the source
            // to null.
            get { return tcs.Task; }
        }

        /// <summary>
        /// Gets or sets the task completion source.
        /// </summary>
        /// <value>
        /// The TCS.
        /// </value>
        private TaskCompletionSource<bool> tcs { get; set; }

        /// <summary>
        /// Gets or sets the equipment identifier.
        /// </summary>
        /// <value>
        /// The equipment identifier.
        /// </value>
        public string EquipmentId
        {
            get { return _equipmentId; }
            set
            {
                if (_equipmentId != value)
                {
                    _equipmentId = value;

                    // Raise the event
                    OnPropertyChanged("EquipmentId");
                }
            }
        }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description
        {
            get { return _description; }
            set
            {
                if (_description != value)
                {
                    _description = value;

                    // Raise the event
                    OnPropertyChanged("Description");
                }
            }
        }

        /// <summary>
        /// Gets or sets the start date.
        /// </summary>
        /// <value>
        /// The start date.
        /// </value>
        public DateTime StartDate
        {
            get { return _startDate; }
            set
            {
                if (_startDate != value)
                {
                    _startDate = value;

                    // Raise the event
                    OnPropertyChanged("StartDate");
                }
            }
        }

        /// <summary>
        /// Gets or sets the finish date.
        /// </summary>
        /// <value>
        /// The finish date.
        /// </value>
        public DateTime FinishDate
        {
            get { return _finishDate; }
            set
            {
                if (_finishDate != value)
                {
                    _finishDate = value;

                    // Raise the event
                    OnPropertyChanged("FinishDate");
                }
            }
        }

        /// <summary>
        /// Gets or sets the units required.
        /// </summary>
        /// <value>
        /// The units required.
        /// </value>
        public double UnitsRequired
        {
            get { return _unitsRequired; }
            set
            {
                if (_unitsRequired != value)
                {
                    _unitsRequired = value;

                    // Raise the event
                    OnPropertyChanged("UnitsRequired");
                }
            }
        }

        /// <summary>
        /// Gets or sets the hours required.
        /// </summary>
        /// <value>
        /// The hours required.
        /// </value>
        public double HoursRequired
        {
            get { return _hoursRequired; }
            set
            {
                if (_hoursRequired != value)
                {
                    _hoursRequired = value;

                    // Raise the event
                    OnPropertyChanged("HoursRequired");
                }
            }
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="EditWorkOrderEquipmentForm"/> class.
        /// </summary>
        /// <param name="woe">The work order equipment item.</param>
        /// <param name="useType">Type of the use.</param>
        /// <param name="actualEquipmentList">The actual equipment list.</param>
        public EditWorkOrderEquipmentForm(WorkOrderEquipment woe, UseType useType, ObservableCollection<WorkOrderEquipment> actualEquipmentList)
          : base(string.Empty)
        {
            InitializeComponent();
            this.evEFWindowClosed += EditWorkOrderEquipmentForm_evEFWindowClosed;

            tcs = new TaskCompletionSource<bool>();

            //Place the tool bar on the top or bottom
            this.VerticleLayoutOptions = LayoutOptions.Center;

            //Sets the dimensions of the window
            this.WindowHeight = ApplicationManager.screenHeight * 0.6;
            this.WindowWidth = ApplicationManager.screenWidth * 0.9;

            WireCommands();

            m_CurrentEquipment = woe;

            m_UseType = useType;

            //Determine the max ID
            if(actualEquipmentList.Count > 0)
            {
                // The new entry's cost ID is one more than the highest existing EquipmentCostID,
                // so IDs 3, 7 and 5 give 8. With an empty list, m_MaxId stays at its default of 0.
                m_MaxId = (from x in actualEquipmentList select x.EquipmentCostID).Max() + 1;
            }

            // The ID and description always come from the passed item. Only the dates, hours and
            // units can be edited.
            EquipmentId = woe.EquipmentID;
            Description = woe.Description;

            //Change the labels on the form
            switch(useType)
            {
                // A new usage starts with both dates set to now and zero hours and units.
                case UseType.UseEquipment:
                    {
                        WindowTitle = "Use Equipment";

                        // Set the default start and finish dates to Now for a new equipment item.
                        StartDate = DateTime.Now;
                        FinishDate = DateTime.Now;

                        break;
                    }

                // In edit mode the form is filled from the item so that Save writes back either
                // the unchanged or the changed values.
                case UseType.EditEquipment:
                    {
                        WindowTitle = "Edit Equipment";

                        // Set the values to the passed equipment values
                        StartDate = woe.StartDate;
                        FinishDate = woe.FinishDate;
                        HoursRequired = woe.HoursRequired;
                        UnitsRequired = woe.UnitsRequired;

                        break;
                    }
            }
        }
        
        /// <summary>
        /// Handles the EFWindowClosed event of the EditWorkOrderEquipmentForm control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void EditWorkOrderEquipmentForm_evEFWindowClosed(object sender, EventArgs e)
        {
            // A window close that is not Save reports false to the caller.
            this.tcs.SetResult(false);
            tcs = null;
        }

        /// <summary>
        /// Method to run when save button is clicked.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        private void SaveClick(object parameter)
        {
            // If anything in the save throws, the window stays open and the task stays incomplete,
            // so the user can try again or cancel.
            try
            {
                switch (m_UseType)
                {
                    case UseType.UseEquipment:
                        {
                            //Create a new equipment usage entry
                            WorkOrderEquipment woe = new WorkOrderEquipment();

                            //Copy the values to the new entry
                            woe.EquipmentID = m_CurrentEquipment.EquipmentID;
                            // Only EquipmentID and Description are taken from the source item.
                            // Everything else comes from the form, and EquipmentCostID comes from
                            // the computed maximum.
                            woe.Description = m_CurrentEquipment.Description;
                            woe.StartDate = StartDate;
                            woe.FinishDate = FinishDate;
                            woe.HoursRequired = HoursRequired;
                            woe.UnitsRequired = UnitsRequired;
                            // Every Save in one form instance uses the same m_MaxId, since it is
                            // worked out once in the constructor.
                            woe.EquipmentCostID = m_MaxId;

                            //Add the entry to the equipment's actual cost list
                            m_CurrentEquipment.WorkOrderEquipmentActualCost.Add(woe);

                            break;
                        }

                    case UseType.EditEquipment:
                        {
                            //Set the changed properties
                            m_CurrentEquipment.StartDate = StartDate;
                            m_CurrentEquipment.FinishDate = FinishDate;
                            m_CurrentEquipment.HoursRequired = HoursRequired;
                            m_CurrentEquipment.UnitsRequired = UnitsRequired;

                            break;
                        }
                }

                // Close the window
                Application.Current.MainPage.Navigation.PopModalAsync();

                // The task is completed only after a successful save, so true means the equipment
                // object was changed.
                this.tcs.SetResult(true);
                tcs = null;
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        /// <summary>
        /// Method to run when cancel button is clicked.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        private void CancelClick(object parameter)
        {
            // Close the window
            Application.Current.MainPage.Navigation.PopModalAsync();

            this.tcs.SetResult(false);
            tcs = null;
        }

        /// <summary>
        /// Wires up the commands.
        /// </summary>
        private void WireCommands()
        {
            // Wire up the save command
            this.btnSave.Command = new RelayCommand(SaveClick) { IsEnabled = true };

            // Wire up the cancel command
            this.btnCancel.Command = new RelayCommand(CancelClick) { IsEnabled = true };
        }
    }
}
