using CyroRex.Components;
using System;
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
