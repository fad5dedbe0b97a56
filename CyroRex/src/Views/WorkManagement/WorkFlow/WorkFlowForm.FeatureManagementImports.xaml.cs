using System;
using CyroRex.Components;
using CyroRex.Components.Forms.Components.MapView;
using CyroRex.Components.Forms.Components.Stepper;
using EFCloud.Helpers;
using EFCloud.LibraryHelpers.Code.WorkManagement.Features.CompletionReportManagement;
using EFCloud.LibraryHelpers.Code.WorkManagement.Features.DefectManagement;
using EFCloud.LibraryHelpers.Code.WorkManagement.Features.inputForms;
using EFCloud.LibraryHelpers.Code.WorkManagement.Features.PDFManagement;
using EFCloud.LibraryHelpers.Code.WorkManagement.Features.WorkFlowManagement;
using CyroRex.Views.WorkManagement.WorkFlow.WFControls;
using CyroRex.Views.WorkManagement.WorkManagement.EditorManagement;
using CyroRex.Views.WorkManagement.WorkManagement.FormManagement;
using BrameNex.Components.Forms.Components.MapView;
using CyroRex.Views.WorkManagement.WorkFlow.WFControls;
using SignaturePad.Forms;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using EFCloud.LibraryHelpers.Code.WorkManagement.Features.FormManagement;



namespace CyroRex.Views.WorkManagement.WorkFlow
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkFlowForm : EFWindowControl, IDisposable
    {

    }
}
