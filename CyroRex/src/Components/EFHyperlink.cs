/*
 * Turns the configured hyperlink definitions into concrete links for one feature of a layer, and
 * opens a chosen link. FindHyperlinks matches definitions to the layer by name, ignoring case, and
 * reads the feature's attribute values by column name through DictionaryCaseInsensitiveSearch.
 * Depending on the definition's type, "url", "build" or "replace", it yields a URL or local path,
 * a file found in app folders, or a file in the configured directory. The definitions come from
 * ConfigManager.GeneralAppSettings, and paths are set on new or cloned Hyperlink objects added to
 * the result. Display then launches a URL or hands a local file to the platform.
 */
using CyroRex.Interfaces;
using CyroRex.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using static CyroRex.Utils.EFUtils;

namespace CyroRex.Components
{
    public static class EFHyperlink
    {
        /// <summary>
        /// Returns an empty list when the settings, their hyperlink list or the layer is null.
        /// Types are compared ignoring case, and a type other than url, build or replace adds
        /// nothing.
        /// </summary>
        public static List<Hyperlink> FindHyperlinks(string layer, IDictionary<string, object> attributes)
        {
            List<Hyperlink> hyperlinks = new List<Hyperlink>();
            if (ConfigManager.GeneralAppSettings != null && ConfigManager.GeneralAppSettings.Hyperlinks != null && layer != null)
            {
                foreach (Hyperlink hyperlink in ConfigManager.GeneralAppSettings.Hyperlinks)
                {
                    if (hyperlink.LayerName != null && layer.ToUpper() == hyperlink.LayerName.ToUpper() && hyperlink.HyperlinkType != null)
                    {
                        if (hyperlink.HyperlinkType.ToLower() == "url")
                        {
                            // string.Format turns a missing (null) attribute into "". Because ""
                            // does not look like a URL, it is then combined into the Data
                            // directory path itself.
                            string url = string.Format("{0}", DictionaryCaseInsensitiveSearch(attributes, hyperlink.UrlColumn));
                            Hyperlink clone = new Hyperlink();
                            // For example, a value of "docs/a.pdf" becomes Data/docs/a.pdf, while
                            // any value starting with "http" or containing "://" is kept as it is.
                            if (url.ToLower().StartsWith("http") || url.ToLower().Contains("://"))
                            {
                                clone.HyperlinkPath = url;
                            }
                            else
                            {
                                string dataPath = GetAppDirectory("Data");
                                clone.HyperlinkPath = Path.Combine(dataPath, url);
                            }

                            clone.DisplayName = hyperlink.UrlFileNameColumn;
                            hyperlinks.Add(clone);
                        }
                        else
                        {
                            string fieldValue = String.Empty;
                            // When FieldName is configured but the feature's value is null or
                            // blank, the whole definition is skipped. With no FieldName, the value
                            // stays "", and file names are built from prefix and postfix alone.
                            if (!String.IsNullOrWhiteSpace(hyperlink.FieldName))
                            {
                                var fieldValueObj = DictionaryCaseInsensitiveSearch(attributes, hyperlink.FieldName);
                                if (fieldValueObj == null || String.IsNullOrWhiteSpace(fieldValueObj.ToString()))
                                {
                                    continue;
                                }
                                else
                                {
                                    fieldValue = fieldValueObj.ToString();
                                }
                            }

                            string searchFieldValue = string.Empty;
                            // The search field is optional. A missing or blank value leaves the
                            // search text as "".
                            if (!string.IsNullOrWhiteSpace(hyperlink.SearchField))
                            {
                                var searchFieldValueObj = DictionaryCaseInsensitiveSearch(attributes, hyperlink.SearchField);
                                if (searchFieldValueObj != null && !string.IsNullOrWhiteSpace(searchFieldValueObj.ToString()))
                                {
                                    searchFieldValue = searchFieldValueObj.ToString();
                                }
                            }

                            if (hyperlink.HyperlinkType.ToLower().Equals("build"))
                            {
                                // Folders are searched in this order: the configured Directory as
                                // given, Documents, Documents/Directory, Data, Data/Directory,
                                // then ApplicationManager.DocumentsDirectory. A GetAppDirectory
                                // call that throws leaves out the folders not yet added in its try
                                // block.
                                List<string> directories = new List<string>();
                                directories.Add(hyperlink.Directory);
                                try
                                {
                                    directories.Add(GetAppDirectory("Documents"));
                                    directories.Add(Path.Combine(GetAppDirectory("Documents"), hyperlink.Directory));
                                }
                                catch { }

                                try
                                {
                                    directories.Add(GetAppDirectory("Data"));
                                    directories.Add(Path.Combine(GetAppDirectory("Data"), hyperlink.Directory));
                                }
                                catch { }

                                directories.Add(ApplicationManager.DocumentsDirectory);

                                //new logic to deal with file hyperlinks
                                string filePath = GetLinkFilePathIfExists(directories, hyperlink, fieldValue);

                                // null means no candidate file exists in any of the folders, so
                                // this definition adds no link.
                                if (filePath != null)
                                {
                                    // A copy of the configured Hyperlink object is added and given
                                    // this feature's path and search text.
                                    hyperlinks.Add(hyperlink.Clone());
                                    hyperlinks[hyperlinks.Count() - 1].HyperlinkPath = filePath;
                                    hyperlinks[hyperlinks.Count() - 1].SearchText = searchFieldValue;
                                }

                            }
                            else if (hyperlink.HyperlinkType.ToLower().Equals("replace"))
                            {
                                // For example, prefix "DOC_" and value "doc_plan.pdf" match when
                                // case is ignored. The prefix's length is then cut off, giving
                                // Directory/plan.pdf, which is added only if that file exists.
                                string fieldValUpper = fieldValue.ToUpper();
                                string primaryFilePrefixUpper = hyperlink.PrimaryFilePrefix.ToUpper();
                                if (fieldValUpper.StartsWith(primaryFilePrefixUpper))
                                {
                                    string filePath = Path.Combine(hyperlink.Directory, fieldValue.Substring(hyperlink.PrimaryFilePrefix.Length));
                                    if (File.Exists(filePath))
                                    {
                                        hyperlinks.Add(hyperlink.Clone());
                                        hyperlinks[hyperlinks.Count() - 1].HyperlinkPath = filePath;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return hyperlinks;
        }

        /// <summary>
        /// Walks the directories in list order, trying the primary name and then the secondary name
        /// before moving on, and returns the first path that exists, or null. For example, prefix
        /// "IMG_", value "42" and postfix ".jpg" look for IMG_42.jpg.
        /// </summary>
        static string GetLinkFilePathIfExists(List<string> directories, Hyperlink hyperlink, string fieldValue)
        {
            foreach (string directory in directories)
            {
                //primary file
                string filePath = Path.Combine(directory, hyperlink.PrimaryFilePrefix + fieldValue + hyperlink.PrimaryFilePostfix);
                if (File.Exists(filePath))
                {
                    return filePath;
                }

                //secondary file
                filePath = Path.Combine(directory, hyperlink.SecondaryFilePrefix + fieldValue + hyperlink.SecondaryFilePostfix);
                if (File.Exists(filePath))
                {
                    return filePath;
                }
            }

            return null;
        }

        /// <summary>
        /// gets URL feature class name given the feature class name.  If not found, the original featureclassname is returned.
        /// </summary>
        /// <param name="featureClassName">Feature class name.</param>
        static string MapFeatureClassToUrlFeatureClass(string featureClassName)
        {
            // Takes the first mapping whose FeatureClass equals the given name when case is
            // ignored.
            var mapping = ConfigManager.GeneralAppSettings.HyperlinkFeatureClassMappings.FirstOrDefault(l => l.FeatureClass.ToLower() == featureClassName.ToLower());
            if (mapping == null)
            {
                return featureClassName;
            }
            return mapping.UrlFeatureClass;
        }

        /// <summary>
        /// Displays the hyperlink in its default application.
        /// </summary>
        /// <param name="documentPath">Document path.</param>
        /// <param name="usePlatformSharing">true to open the file using Share Sheet, if available. For example: iOS allows selection of a default app to open file provided sharing is used</param>
        public static void Display(string documentPath, bool usePlatformSharing = false)
        {
            try
            {
                // Uses the same URL test as FindHyperlinks. Backslashes are turned into forward
                // slashes before launching.
                if (documentPath.ToLower().StartsWith("http") || documentPath.ToLower().Contains("://"))
                {
                    LaunchUrl(documentPath.Replace("\\", "/"));
                    return;
                }
                // A missing local file only produces a warning; nothing is opened.
                if (!File.Exists(documentPath))
                {
                    EFMessenger.warningMsg("Hyperlink " + documentPath + " not found...");
                    return;
                }

                if (usePlatformSharing)
                {
                    // Runs on a background task. LaunchFile is tried first, and the IOpenFile
                    // service is used only when LaunchFile reports false.
                    Task.Run(async () => 
                    {
                        bool openFileResult = await LaunchFile(documentPath, "Linked Document");
                        if (!openFileResult)
                        {
                            //Show open file menu
                            IOpenFile service = DependencyService.Get<IOpenFile>();
                            if(service != null)
                                service.OpenAFile(documentPath);
                        }
                    }); 
                }
                else
                {
                    //Show open file menu
                    IOpenFile service = DependencyService.Get<IOpenFile>();
                    // Nothing is opened when no IOpenFile service is registered.
                    if (service != null)
                        service.OpenAFile(documentPath);
                }
            }
            catch (Exception exc)
            {
                exc.ShowAndLogExceptions("Error displaying hyperlink");
            }
        }
  
    }
}
