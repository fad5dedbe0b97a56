using DLToolkit.Forms.Controls;
using CyroRex.Common;
using CyroRex.Components;
using CyroRex.DatabaseModel;
using CyroRex.Models.WorkForms;
using CyroRex.ViewModels;
using CyroRex.ViewModels.WorkForms;
using CyroRex.ViewModels.WorkManagement.WorkFlow;
using CyroRex.Views.WorkForms.GenericFormBuilder;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CyroRex.Views.WorkManagement.WorkFlow
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkFlowForm : EFWindowControl, IDisposable
    {
    }
}
