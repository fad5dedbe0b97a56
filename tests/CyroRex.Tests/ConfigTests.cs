/*
 * Checks that loading the configuration puts the Measure tool button on screen.
 */
using Xunit;

namespace CyroRex.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void PortalConfigurationShowsItsTools()
        {
            AppHost.LoadConfig();

            AppHost.Until(() => AppHost.Show().Contains("ToolButtonControl \"Measure\""));
        }
    }
}
