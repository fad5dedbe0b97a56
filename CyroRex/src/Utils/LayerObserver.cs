/*
 * Keeps one shared set of every FeatureLayer found in the operational layers of the maps it is
 * asked to observe, including feature layers nested at any depth inside group layers. ObserveMap
 * subscribes to a map's OperationalLayers change events, records the map, and then passes its
 * current layers through the same change handler as a synthetic Add, so existing and later layers
 * take one code path. The handler adds or removes feature layers as items arrive or leave, and
 * rebuilds the whole set from all recorded maps on a Reset. GetFeatureLayers hands out a copy of
 * the set.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using Esri.ArcGISRuntime.Mapping;

namespace CyroRex.Utils
{
    class LayerObserver 
    {
        /// <summary>
        /// A set, so a layer reached twice, for example directly and through a group, is held once.
        /// </summary>
        private HashSet<FeatureLayer> MapLayers;
        /// <summary>
        /// Maps passed to ObserveMap; a Reset on any of them rebuilds MapLayers from every map in
        /// this list.
        /// </summary>
        private List<Map> ObservedMaps;
        private static LayerObserver _Instance = null;

        public static LayerObserver Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new LayerObserver();
                }
                return _Instance;
            }
        }

        private LayerObserver()
        {
            MapLayers = new HashSet<FeatureLayer>();
            ObservedMaps = new List<Map>();
        }

        private void AddLayersOf(Map aMap)
        {
            // Wraps a copy of the current layers in an Add event so the handler treats them as
            // newly inserted items.
            OperationalLayers_CollectionChanged(aMap.OperationalLayers,
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new List<Layer>(aMap.OperationalLayers)));
        }

        public void ObserveMap(Map aMap)
        {
            aMap.OperationalLayers.CollectionChanged += OperationalLayers_CollectionChanged;
            ObservedMaps.Add(aMap);
            AddLayersOf(aMap);
        }

       private void OperationalLayers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Reset events carry no item lists, so the set is cleared and rebuilt from every
            // observed map rather than patched.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                MapLayers.Clear();
                foreach (var aMap in ObservedMaps)
                {
                    AddLayersOf(aMap);
                }
                return;
            }
            // Group layers waiting to be expanded; each dequeued group's children are scanned and
            // nested groups re-enqueued, giving a breadth-first walk. The queue is empty after the
            // add pass, so the remove pass can reuse it.
            Queue<GroupLayer> aGroupQueue = new Queue<GroupLayer>();
            if (e.NewItems != null)
            {
                foreach (var item in e.NewItems)
                {
                    if (item is FeatureLayer)
                    {
                        FeatureLayer aFeatureLayer = (FeatureLayer)item;
                        MapLayers.Add(aFeatureLayer);
                    }
                    else if (item is GroupLayer)
                    {
                        GroupLayer aGroupLayer = (GroupLayer)item;
                        aGroupQueue.Enqueue(aGroupLayer);
                    }
                }

                while (aGroupQueue.Count > 0)
                {
                    var aGroup = aGroupQueue.Dequeue();
                    foreach (var aLayer in aGroup.Layers)
                    {
                        if (aLayer is FeatureLayer)
                        {
                            FeatureLayer aFeatureLayer = aLayer as FeatureLayer;
                            MapLayers.Add(aFeatureLayer);
                        }
                        else if (aLayer is GroupLayer)
                        {
                            GroupLayer aGroupLayer = (GroupLayer)aLayer;
                            aGroupQueue.Enqueue(aGroupLayer);
                        }
                    }
                }
            }
            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems)
                {
                    if (item is FeatureLayer)
                    {
                        FeatureLayer aFeatureLayer = (FeatureLayer)item;
                        MapLayers.Remove(aFeatureLayer);
                    }
                    else if (item is GroupLayer)
                    {
                        GroupLayer aGroupLayer = (GroupLayer)item;
                        aGroupQueue.Enqueue(aGroupLayer);
                    }
                }
                while (aGroupQueue.Count > 0)
                {
                    var aGroup = aGroupQueue.Dequeue();
                    foreach (var aLayer in aGroup.Layers)
                    {
                        if (aLayer is FeatureLayer)
                        {
                            FeatureLayer aFeatureLayer = aLayer as FeatureLayer;
                            MapLayers.Remove(aFeatureLayer);
                        }
                        else if (aLayer is GroupLayer)
                        {
                            GroupLayer aGroupLayer = (GroupLayer)aLayer;
                            aGroupQueue.Enqueue(aGroupLayer);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a snapshot: later layer changes don't alter the returned list, and its order
        /// follows set enumeration rather than map order.
        /// </summary>
        public IReadOnlyList<FeatureLayer> GetFeatureLayers()
        {
            List<FeatureLayer> aLayers = new List<FeatureLayer>();
            aLayers.AddRange(MapLayers);
            return aLayers.AsReadOnly();
        }
    }
}
