using EFCloud.Lib.Services;
using EFCloud.Lib.Services.API.CloudService;
using EFCloud.Lib.UploadSyncHelper;
using EFCloud.Services;
using BrameNexCrypto;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Syncfusion.SfDataGrid.XForms.SfDataGrid;

namespace CyroRex.Views.WorkManagement.WorkFlow
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkFlowForm : CyroRex.Components.EFWindowControl, IDisposable
    {
    }
}
