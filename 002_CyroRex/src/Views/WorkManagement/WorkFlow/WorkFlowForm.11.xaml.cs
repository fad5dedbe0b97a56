using CyroRex.Components;
using System;
using Syncfusion.SfComboBox.XForms;
using Syncfusion.SfNumericTextBox.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Data.Common;
using EFCloudCommon;
using static EFCloudCommon.EFCloudEnums;

namespace CyroRex.Views.WorkManagement.WorkFlow
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkFlowForm : EFWindowControl, IDisposable
    {
    }
}
