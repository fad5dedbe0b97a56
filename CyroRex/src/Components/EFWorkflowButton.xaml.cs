using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Components
{
    /// <summary>
    /// Custom workflow button with add button
    /// </summary>
    public partial class EFWorkflowButton : Grid

    {
        #region Bindable Properties

        /// <summary>
        /// Static Property for Label
        /// </summary>
        public static readonly BindableProperty LabelProperty = BindableProperty.Create(
          propertyName: nameof(Label),
          returnType: typeof(string),
          declaringType: typeof(EFWorkflowButton),
          defaultValue: string.Empty);
        /// <summary>
        /// String value for Label
        /// </summary>
        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        /// <summary>
        /// Static Property for DisplayAddButton
        /// </summary>
        public static readonly BindableProperty DisplayAddButtonProperty = BindableProperty.Create(
          propertyName: nameof(DisplayAddButton),
          returnType: typeof(bool),
          declaringType: typeof(EFWorkflowButton),
          defaultValue: true);
        /// <summary>
        /// Flag for DisplayAddButton
        /// </summary>
        public bool DisplayAddButton
        {
            get { return (bool)GetValue(DisplayAddButtonProperty); }
            set { SetValue(DisplayAddButtonProperty, value); }
        }

        /// <summary>
        /// Static Property for AddClicked
        /// </summary>
        public static readonly BindableProperty AddClickedProperty = BindableProperty.Create(
            propertyName: nameof(AddClicked),
            returnType: typeof(bool),
            declaringType: typeof(EFWorkflowButton),
            defaultValue: false);
        /// <summary>
        /// Flag for designating if the add element of the control has been clicked
        /// </summary>
        public bool AddClicked
        {
            get { return (bool)GetValue(AddClickedProperty); }
            set
            {
                try
                {
                    // Any exception from SetValue is swallowed, and the property keeps its
                    // previous value.
                    SetValue(AddClickedProperty, value);
                }
                catch { }
            }
        }

        /// <summary>
        /// Static Property for Count
        /// </summary>
        public static readonly BindableProperty CountProperty = BindableProperty.Create(
            propertyName: nameof(Count),
            returnType: typeof(int),
            declaringType: typeof(EFWorkflowButton),
            defaultValue: 0,
            defaultBindingMode: BindingMode.TwoWay);
        /// <summary>
        /// Count is the number of items in the associated collection
        /// </summary>
        public int Count
        {
            // TwoWay by default, so changes made by the control flow back to the bound source.
            get { return (int)GetValue(CountProperty); }
            set { SetValue(CountProperty, value); }
        }

        /// <summary>
        /// Command property of EFWorkflowButton
        /// </summary>
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(
            "Command",
            typeof(ICommand),
            typeof(EFWorkflowButton),
            null,
            BindingMode.TwoWay);
        /// <summary>
        /// ICommand object that gets called via the TapGestureRecognizer
        /// </summary>
        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set
            {
                SetValue(CommandProperty, value);
            }
        }

        /// <summary>
        /// Put Object to use with the TapGestureRecognizer Command
        /// </summary>
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(
            "CommandParameter",
            typeof(object),
            typeof(EFWorkflowButton),
            null,
            BindingMode.TwoWay);
        /// <summary>
        /// Object to be passed as the final parameter to the TapGestureRecognizer Command
        /// </summary>
        public object CommandParameter
        {
            get { return (object)GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }
        /// <summary>
        /// AddCommand property that gets called when the add button is tapped
        /// </summary>
        public static readonly BindableProperty AddCommandProperty = BindableProperty.Create(
            "AddCommand",
            typeof(ICommand),
            typeof(EFMultiSelectCheckBox),
            null,
            BindingMode.TwoWay);
        /// <summary>
        /// ICommand object that gets called via the TapGestureRecognizer
        /// </summary>
        public ICommand AddCommand
        {
            get { return (ICommand)GetValue(AddCommandProperty); }
            set { SetValue(AddCommandProperty, value); }
        }

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public EFWorkflowButton()

        {
            // Must precede the next statement, which uses imgAdd created here.
            InitializeComponent();

            imgAdd.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = AddActivityCode
            });
        }

        /// <summary>
        /// Command for when the add button is tapped
        /// </summary>
        ICommand AddActivityCode
        {
            get
            {
                // AddCommand and CommandParameter are read at tap time, so later changes apply
                // without re-registering the gesture.
                return new Command(() =>
                {
                    //If the object has an AddCommand object, 
                    //execute it with the given parameter.
                    if (AddCommand != null && AddCommand.CanExecute(CommandParameter))
                    {
                        AddCommand.Execute(CommandParameter);
                    }
                });
            }
        }
    }
}
