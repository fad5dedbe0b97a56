/*
 * Base for configuration settings sections. It holds a list of named environment paths and lets
 * derived settings look up a property's current environment string by name. When no path of that
 * name exists, it logs the failure and returns an empty string.
 */
using CyroRex.Components;
using System.Collections.Generic;
using System.Linq;
using System;

namespace CyroRex.Models.Base
{
    public class ConfigurationSettingsBase
    {
        public List<EnvironmentPath> EnvironmentPaths
        {
            get { return _environmentPaths; }
            set { _environmentPaths = value; }
        }

        /// <summary>
        /// Returns the current environment string of the matching EnvironmentPath
        /// </summary>
        protected string DecodeEnvironment(string methodName)
        {
            try
            {
                // First throws when no entry's Name equals methodName, or when EnvironmentPaths is
                // null; both cases land in the catch below.
                return EnvironmentPaths.First(ep => ep.Name == methodName).CurrentEnvironmentString;
            }
            catch (Exception err)
            {
                string unableToFindPath = string.Empty;
                EFMessenger.ShowAndLogExceptions(err, "Unable to find current environment path for class: " +
                    unableToFindPath + " property " + methodName + ".  Validation that the config file matches " +
                    "propertyname for EnvironmentPath element.", false);
                // Callers get an empty string, not an exception, once the failure has been logged.
                return string.Empty;
            }
        }

        public bool Visible { get; set; } = false;

        private List<EnvironmentPath> _environmentPaths = new List<EnvironmentPath>();
    }
}
