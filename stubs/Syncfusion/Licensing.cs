// Stand-in for Syncfusion.Licensing: a registered key is kept and checked, and no key is valid,
// so each one is refused and the refusal is logged, as Syncfusion reports an invalid licence.
using System.Collections.Generic;

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        static readonly List<string> registeredKeys = new List<string>();

        public static void RegisterLicense(string licenseKey)
        {
            lock (registeredKeys)
                registeredKeys.Add(licenseKey);
            Android.Util.Log.Error("Syncfusion", "The registered Syncfusion licence key is not valid; the controls run unlicensed.");
        }
    }
}
