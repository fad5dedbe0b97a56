// Stand-in for DLToolkit.Forms.Controls' FlowListView: a Xamarin.Forms ListView.
using Xamarin.Forms;

namespace DLToolkit.Forms.Controls
{
    public class FlowListView : ListView
    {
        /// <summary>
        /// The platform project calls this so that the control's assembly is loaded before XAML
        /// looks its types up; referencing the class has done that, and nothing else needs
        /// setting up on this host.
        /// </summary>
        public static void Init()
        {
        }
    }
}
