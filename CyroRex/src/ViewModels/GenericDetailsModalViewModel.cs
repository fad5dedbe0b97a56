/*
 * Carries the title, window icon string and an observable collection of attribute objects for a
 * details modal; it has no behaviour of its own.
 */
using CyroRex.Commanding;
using Esri.ArcGISRuntime.Mapping;
using CyroRex.Components;
using System;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CyroRex.ViewModels
{
    public class GenericDetailsModalViewModel
    {
        public ObservableCollection<Object> FeatureAttributes { get; set; }

        public string Title { get; set; }

        public string WindowIcon { get; set; }
    }
}
