/*
 * Tracks one file in a download list: its label, whether it finished, and how far along it is.
 * Setting Percentage rebuilds LabelWithPercentage and raises change notices for the percentage,
 * the progress bar value and the label, so a bound list row updates all three at once. Files taken
 * from a mirror directory are marked by a non-blank MirrorDirectory and can carry their own
 * per-file statuses in DownloadingMirrorFiles.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using DLToolkit.Forms.Controls;
using CyroRex.Components;
using static CyroRex.Components.EFEnums;
using CyroRex.Models.Base;
using CyroRex.Models.WorkManagement;
using CyroRex.Utils;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using CyroRex.ViewModels.WorkManagement;
using Xamarin.Forms;
using CyroRex.ViewModels;
using Newtonsoft.Json;

namespace CyroRex.Models
{
    public class DownloadFile : NotifyBase
    {
        private string _Label = string.Empty;
        private bool _downloaded;
        private double _percentage;

        public DownloadFile() : base("")
        {
            // Starts with an empty list so callers can add mirror file statuses without a null
            // check.
            this.DownloadingMirrorFiles = new List<DownloadFileStatus>();
        }

        public string Label
        {
            get
            {
                return this._Label;
            }
            set
            {
                this._Label = value;
                // Resets the composite label to the plain label; a percentage prefix comes back
                // only on the next Percentage change.
                this.LabelWithPercentage = this._Label;

            }
        }
        /// <summary>
        /// Text for display: "42.5% - Label" while a download is under way, otherwise just Label.
        /// </summary>
        public string LabelWithPercentage { get; private set; }
        public bool Downloaded
        {
            get
            {
                return this._downloaded;
            }
            set
            {
                if (this._downloaded == value)
                {
                    return;
                }
                
                this._downloaded = value;
                
                this.OnPropertyChanged("Downloaded");
            }
        }
        public double Percentage
        {
            get
            {
                return this._percentage;
            }
            set
            {
                // Equal values return early, so repeated progress reports with the same number
                // raise no notifications.
                if (this._percentage == value)
                {
                    return;
                }
                this._percentage = value;
                // Only values strictly between 0 and 100 get a prefix; for example 0 (not started)
                // and 100 (done) both show the plain label.
                if (this._percentage > 0 && this._percentage < 100)
                {
                    this.LabelWithPercentage = this._percentage.ToString() + "% - " + this.Label;
                }
                else
                {
                    this.LabelWithPercentage = this.Label;
                }
                this.OnPropertyChanged("Percentage");
                this.OnPropertyChanged("ProgressBarPercentage");
                this.OnPropertyChanged("LabelWithPercentage");
            }
        }

        /// <summary>
        /// Scales the 0 to 100 percentage to the 0 to 1 range a progress bar uses, for example 42.5
        /// becomes 0.425; its notice is raised from the Percentage setter.
        /// </summary>
        public double ProgressBarPercentage
        {
            get
            {
                return (this._percentage * 0.01);
            }
        }
        
        public string FileName { get; set; }
        public string MirrorDirectory { get; set; }
        public List<DownloadFileStatus> DownloadingMirrorFiles { get; set; }
        public DateTime? NewModifiedDate { get; set; }
        public string AppDirectory { get; set; }
        public string FileToDownload { get; set; }
        public bool IsFromMirrorDirectory
        {
            get
            {
                // Whitespace-only or null MirrorDirectory counts as not from a mirror.
                return !string.IsNullOrWhiteSpace(this.MirrorDirectory);
            }
        }
    }
}
