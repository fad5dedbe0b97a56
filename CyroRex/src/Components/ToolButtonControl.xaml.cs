/*
 * A tappable grid button that shows an image and an optional caption, fades to half opacity when
 * disabled, tints its background when selected, and passes taps to a bound command. Each bindable
 * property has a static change handler that copies the new value into a named XAML child
 * (ToolImage, toolTxt or frmBground). Assigning Command subscribes to that command's enablement
 * events, so ToolEnabled tracks the command's state. A tap runs Command only if ToolEnabled is
 * true and Command can execute.
 */
using CyroRex.Commanding;
using CyroRex.Utils;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static CyroRex.Components.EFEnums;
using static CyroRex.Utils.ThemeUtil;

namespace CyroRex.Components
{
  public partial class ToolButtonControl : Grid
  {
    public static readonly BindableProperty ImageProperty =
           BindableProperty.Create(nameof(Image), typeof(ImageSource), typeof(ToolButtonControl), null, BindingMode.OneWay, null, handleImageChanged);

    public ImageSource Image
    {
      get { return (ImageSource)GetValue(ImageProperty); }
      set
      {
        // Bindings call SetValue directly and skip this setter, so handleImageChanged is what
        // updates ToolImage in that case.
        ToolImage.Source = value;
        SetValue(ImageProperty, value);
      }
    }

    public static readonly BindableProperty ToolEnabledProperty =
           BindableProperty.Create(nameof(ToolEnabled), typeof(bool), typeof(ToolButtonControl), true, BindingMode.TwoWay, null, handleToolEnabledChanged);

    public bool ToolEnabled
    {
      get { return (bool)GetValue(ToolEnabledProperty); }
      set
      {
        SetValue(ToolEnabledProperty, value);
      }
    }

    public static readonly BindableProperty IsSelectedProperty =
           BindableProperty.Create(nameof(IsSelected), typeof(bool), typeof(ToolButtonControl), false, BindingMode.OneWay, null, handleIsSelectedChanged);

    public bool IsSelected
    {
      get { return (bool)GetValue(IsSelectedProperty); }
      set { 
        SetValue(IsSelectedProperty, value);
      }
    }

    public static readonly BindableProperty IsAnimatingProperty =
           BindableProperty.Create(nameof(IsAnimating), typeof(bool), typeof(ToolButtonControl), false, BindingMode.OneWay, null, null);

    public bool IsAnimating
    {
      get { return (bool)GetValue(IsAnimatingProperty); }
      set
      {
        SetValue(IsAnimatingProperty, value);
      }
    }

    public static readonly BindableProperty ToolTextProperty =
           BindableProperty.Create(nameof(ToolText), typeof(string), typeof(ToolButtonControl), string.Empty, BindingMode.TwoWay, null, handleToolTextChanged);

    public string ToolText
    {
      get { return (string)GetValue(ToolTextProperty); }
      set
      {
        SetValue(ToolTextProperty, value);
      }
    }

    public static readonly BindableProperty ToolTypeEnumProperty =
           BindableProperty.Create(nameof(ToolTypeEnum), typeof(MapToolType), typeof(ToolButtonControl), MapToolType.None, BindingMode.TwoWay, null, handleToolTypeEnumChanged);

    public MapToolType ToolTypeEnum
    {
      get { return (MapToolType)GetValue(ToolTypeEnumProperty); }
      set
      {
        SetValue(ToolTypeEnumProperty, value);
      }
    }

    public ToolButtonControl()
    {
      InitializeComponent();
      // The recognizer is added once, in the constructor; ToolButtonTappedCommand builds a new
      // Command on every read, but it is read only here.
      GestureRecognizers.Add(new TapGestureRecognizer()
      {
        Command = ToolButtonTappedCommand
      });
    }

    public static readonly BindableProperty CommandProperty =
           BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(ToolButtonControl), null, BindingMode.TwoWay, propertyChanged: handleCommandChanged);

    public ICommand Command
    {
      get { return (ICommand)GetValue(CommandProperty); }
      set { SetValue(CommandProperty, value); }
    }

    private ICommand ToolButtonTappedCommand => new Xamarin.Forms.Command(() =>
    {
      // A null Command makes the tap do nothing. CommandParameter is passed to both CanExecute and
      // Execute, and ToolEnabled must also be true.
      if (Command != null && Command.CanExecute(CommandParameter) && ToolEnabled)
        Command.Execute(CommandParameter);
    });

    public static readonly BindableProperty CommandParameterProperty =
      BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(ToolButtonControl), default(object), BindingMode.TwoWay, null, null);

    public object CommandParameter
    {
      get { return (object)GetValue(CommandParameterProperty); }
      set { SetValue(CommandParameterProperty, value); }
    }

    private static void handleImageChanged(BindableObject bindable, object oldValue, object newValue)
    {
      ToolButtonControl tbd = (ToolButtonControl)bindable;
      tbd.ToolImage.Source = (ImageSource)newValue;
    }

    private static void handleToolEnabledChanged(BindableObject bindable, object oldValue, object newValue)
    {
      ToolButtonControl tbc = (ToolButtonControl)bindable;
      // The property already holds newValue here, so this assignment raises no further change
      // event.
      tbc.ToolEnabled = (bool)newValue;
      // The opacity update is posted to the main thread and runs after this handler returns.
      // Enabled gives 1.0; disabled gives 0.5.
      Device.BeginInvokeOnMainThread(() => { tbc.Opacity = tbc.ToolEnabled ? 1.0 : 0.5; });
    }

    private static void handleIsSelectedChanged(BindableObject bindable, object oldValue, object newValue)
    {
      Device.BeginInvokeOnMainThread(() => 
      { 
        ToolButtonControl tbd = (ToolButtonControl)bindable;
        // True tints the background frame with the theme's selection colour; false makes it
        // transparent.
        if (((bool)newValue))
        {
          tbd.frmBground.BackgroundColor = ThemeUtil.GetEFColor(EFColors.IsSelectedBackground);
        }
        else
        {
          tbd.frmBground.BackgroundColor = Color.Transparent;
        }
      });
    }

    public static readonly BindableProperty IgnoreThemeChangeProperty =
       BindableProperty.Create(nameof(IgnoreThemeChange), typeof(bool), typeof(Grid), false, BindingMode.TwoWay, null, HandleIgnoreThemeChangePropertyChanged);

    /// <summary>
    /// Copies the flag to ToolImage so the image follows the same theme setting as the button.
    /// </summary>
    static void HandleIgnoreThemeChangePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
      ToolButtonControl tbc = (ToolButtonControl)bindable;
      if (tbc is not null)
      {
        // The setter skips SetValue when the value is unchanged, so this assignment does not call
        // the handler again.
        tbc.IgnoreThemeChange = (bool)newValue;
        tbc.ToolImage.IgnoreThemeChange = (bool)newValue;
      }
    }

    public bool IgnoreThemeChange
    {
      get => (bool)GetValue(IgnoreThemeChangeProperty);
      set
      {
        if (value != IgnoreThemeChange)
          SetValue(IgnoreThemeChangeProperty, value);
      }
    }

    private static void handleToolTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
      ToolButtonControl tbc = (ToolButtonControl)bindable;
      tbc.toolTxt.Text = newValue?.ToString();
      // Only a null value hides the label; any other value shows its ToString text.
      tbc.toolTxt.IsVisible = newValue == null ? false : true;
    }

    private static void handleToolTypeEnumChanged(BindableObject bindable, object oldValue, object newValue)
    {
      ToolButtonControl tbc = (ToolButtonControl)bindable;
      // This runs on every change of ToolTypeEnum and adds the control each time. The default None
      // raises no change event, so a control that keeps its default is never added.
      ApplicationManager.AppToolButtonControls.Add(tbc);
    }

    private static void handleCommandChanged(BindableObject bindable, object oldValue, object newValue)
    {
      ToolButtonControl tbd = (ToolButtonControl)bindable;

      // For a RelayCommand, ToolEnabled follows IsEnabledChanged events and is set once right
      // away, so it matches the command before any event fires.
      if (tbd.Command is RelayCommand relCmd)
      {
        relCmd.IsEnabledChanged += (s, e) => 
        {
          tbd.ToolEnabled = relCmd.IsEnabled;
        };
        tbd.ToolEnabled = relCmd.IsEnabled;
      }

      // The generic and non-generic AsyncCommand types are checked separately. Both are queried
      // with CanExecute(null) rather than with CommandParameter.
      if (tbd.Command is AsyncAwaitBestPractices.MVVM.AsyncCommand<object> asyncCommand)
      {
        asyncCommand.CanExecuteChanged += (s, e) =>
        {
          tbd.ToolEnabled = asyncCommand.CanExecute(null);
        };
        tbd.ToolEnabled = asyncCommand.CanExecute(null);
      }

      if (tbd.Command is AsyncAwaitBestPractices.MVVM.AsyncCommand asyncCommandNoParam)
      {
        asyncCommandNoParam.CanExecuteChanged += (s, e) =>
        {
          tbd.ToolEnabled = asyncCommandNoParam.CanExecute(null);
        };
        tbd.ToolEnabled = asyncCommandNoParam.CanExecute(null);
      }
    }
  }
}
