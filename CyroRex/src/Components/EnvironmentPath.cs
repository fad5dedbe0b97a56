/*
 * Holds one string per deployment environment, loaded from XML with Name as an attribute and the
 * others as elements. It returns the one that matches ConfigManager.AppEnvironment.
 */
using System.Xml;
using System.Xml.Serialization;
using Xamarin.Forms;

namespace CyroRex.Components
{
    public class EnvironmentPath
    {
        // Returns the value that belongs to the current application environment
        public string CurrentEnvironmentString
        {
            get
            {
                // The comparison ignores case, so "PROD" selects Prod; any other value throws
                // ArgumentOutOfRangeException naming it.
                switch (ConfigManager.AppEnvironment.ToLower())
                {
                    case "epochdev":
                        return this.EpochDev;
                    case "dev":
                        return this.Dev;
                    case "test":
                        return this.Test;
                    case "training":
                        return this.Training;
                    case "prod":
                        return this.Prod;
                    default:
                        // if any other value than the ones listed is entered throw exception
                        throw new System.ArgumentOutOfRangeException(string.Format(
                            "Invalid Current Environment {0} Valid values are EpochDev, Dev, Test, Training, or Prod ...",
                            ConfigManager.AppEnvironment ));
                }
            }
        }
            #region [ Public Properties ]
            [XmlAttribute] public string Name { get; set; }

            public string EpochDev { get; set; }
            public string Dev { get; set; }
            public string Test { get; set; }
            public string Training { get; set; }
            public string Prod { get; set; }
            #endregion

        #region [ Object Overrides ]
        /// <summary>
        /// Delegates to the environment lookup, so it throws for an unknown environment as well.
        /// </summary>
        public override string ToString()
        {
            return CurrentEnvironmentString;
        }
        #endregion
    }
}
