using Android.App;
using Xamarin.Forms;
using Xunit;

namespace CyroRex.Tests
{
    public class AppStartTests
    {
        [Fact]
        public void LauncherStartOfSplashActivityReachesMapPage()
        {
            var page = AppHost.OnMain(() => ((NavigationPage)Xamarin.Forms.Application.Current.MainPage).RootPage);

            Assert.IsType<MapPage>(page);
            Assert.IsType<MainActivity>(ActivityThread.Current);
        }
    }
}
