/*
 * Finds the records related to an identified feature in a geodatabase, using relationship
 * definitions from ConfigManager.OperationalLayers first and the relationship infos published with
 * the feature's layer as a fallback. GetPossibleRelationships and GetRelationshipsForFeature build
 * one placeholder node per relationship under a parent item. GetRelatedFeatures,
 * GetRelatedFeatures2 and GetGeodatabaseRelatedFeatures2 later fill such a node by choosing a
 * one-to-many or many-to-many helper from the cardinality string. Those helpers build a SQL where
 * clause from key values and query GeodatabaseFeatureTables from the parent's own geodatabase.
 * GetRelatedRecordsAsync runs parallel Feature-based helpers that return plain feature lists and
 * return empty lists where the item-based versions throw. The class has no fields, so the only
 * shared state is the static ConfigManager settings and the layers returned by LayerObserver.
 */
using System;
using System.Threading.Tasks;
using CyroRex.Models;
using Esri.ArcGISRuntime;
using Esri.ArcGISRuntime.ArcGISServices;
using Esri.ArcGISRuntime.Data;
using ConfigManager = CyroRex.Components.ConfigManager;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CyroRex;
using System.Linq;
using CyroRex.Components;
using CyroRex.Utils;
using Xamarin.Forms;
using Esri.ArcGISRuntime.UI;

namespace CyroRex.Components
{
    //This class supports the RelationshipPopup.cs class that retrieves Relationships for EFHierarchical
    //Items that have a setting in the Config.xml file where Relationships have been defined.

    //This class supports the ObjectExplorer (ObjEx)

    public class EFRelationships
    {
        //Get one to many relationships
        private static async Task<ObservableCollection<EFHierarchicalResultItem>>
            GetOneToManyRelationship(EFHierarchicalResultItem parentFeatureItem,
                EFHierarchicalResultItem relationshipItem, EFRelationship relationship)
        {
            // Returned as is, still empty, when the parent's key attribute is null or the query
            // finds nothing. It is replaced only when related features come back.
            ObservableCollection<EFHierarchicalResultItem> relationships =
                new ObservableCollection<EFHierarchicalResultItem>();
            FieldType? fieldtype = null;
            string whereClause = string.Empty;
            // Related tables are always looked up by name in the same geodatabase as the parent's
            // table, never in another source.
            var gdb = parentFeatureItem.FeatureTable.Geodatabase;

            // Holds the lowercased display name, table name and layer name, so a configured
            // OriginClass can match whichever of the three the configuration uses.
            HashSet<string> parentName = new HashSet<string>();
            parentName.Add(parentFeatureItem.FeatureTable.DisplayName.ToLower());
            parentName.Add(parentFeatureItem.FeatureTable.TableName.ToLower());
            // The null-conditional operator skips the whole chain when the table has no layer, so
            // null is added. A HashSet accepts one null, and it never equals a lowercased class
            // name.
            parentName.Add(parentFeatureItem.FeatureTable.FeatureLayer?.Name.ToLower());

            GeodatabaseFeatureTable gdbFeatureTable;
            // If the parent is the origin, the destination table is queried where OriginForeignKey
            // equals the parent's OriginPrimaryKey value. Otherwise the origin table is queried
            // where OriginPrimaryKey equals the parent's OriginForeignKey value. Either way, the
            // foreign key column sits on the destination side.
            if (parentName.Contains(relationship.OriginClass.ToLower()))
            {
                gdbFeatureTable = gdb.GeodatabaseFeatureTable(relationship.DestinationClass);
                if (gdbFeatureTable == null)
                    throw new Exception("Could not find related table " + relationship.DestinationClass + " ...");
                // The table is loaded before its fields are read, so GetFieldType can find the
                // foreign key column.
                if (gdbFeatureTable.LoadStatus == LoadStatus.NotLoaded)
                    await gdbFeatureTable.LoadAsync();
                // The type of the column that will appear in the where clause decides how the
                // value is quoted.
                fieldtype = await EFUtils.GetFieldType(gdbFeatureTable, relationship.OriginForeignKey);
                if (!fieldtype.HasValue)
                    throw new Exception("Could not find field type for " + relationship.OriginForeignKey + " ...");
                object value2 = EFUtils.DictionaryCaseInsensitiveSearch(parentFeatureItem.OriginalAttributes,
                    relationship.OriginPrimaryKey);
                // A null key cannot match any row, so an empty collection is returned without
                // running a query.
                if (value2 == null) return relationships;
                // For example, with a foreign key column PARENTID, Text value O'Neil gives
                // PARENTID = 'O''Neil' (the single quote is doubled). A Guid or GlobalID value is
                // upper-cased and wrapped as '{...}'. A numeric 42 gives PARENTID = 42, inserted
                // without quotes.
                if (fieldtype == FieldType.Text)
                    whereClause = relationship.OriginForeignKey + " = " + "'" + value2.ToString().Replace("'", "''") + "'";
                else if (fieldtype == FieldType.Guid || fieldtype == FieldType.GlobalID)
                    whereClause = relationship.OriginForeignKey + " = " + "'{" + value2.ToString().ToUpper() + "}'";
                else
                    whereClause = relationship.OriginForeignKey + " = " + value2;
            }
            else
            {
                // Reached when none of the parent's names equal OriginClass. The parent is then
                // treated as the destination, and its origin-side records are looked up.
                gdbFeatureTable = gdb.GeodatabaseFeatureTable(relationship.OriginClass);
                if (gdbFeatureTable == null)
                    throw new Exception("Could not find related table " + relationship.OriginClass + " ...");
                fieldtype = await EFUtils.GetFieldType(gdbFeatureTable, relationship.OriginPrimaryKey);
                if (!fieldtype.HasValue)
                    throw new Exception("Could not find field type for " + relationship.OriginPrimaryKey + " ...");
                // OriginForeignKey is read from the parent's attributes because the parent, as the
                // destination, holds the foreign key column.
                object value2 = EFUtils.DictionaryCaseInsensitiveSearch(parentFeatureItem.OriginalAttributes,
                    relationship.OriginForeignKey);
                if (value2 == null) return relationships;
                if (fieldtype == FieldType.Text)
                    whereClause = relationship.OriginPrimaryKey + " = " + "'" + value2.ToString().Replace("'", "''") + "'";
                else if (fieldtype == FieldType.Guid || fieldtype == FieldType.GlobalID)
                    whereClause = relationship.OriginPrimaryKey + " = " + "'{" + value2.ToString().ToUpper() + "}'";
                else
                    whereClause = relationship.OriginPrimaryKey + " = " + value2;
            }

            // Geometry is requested only from tables that have it, so standalone tables are
            // queried for attributes only.
            QueryParameters query = new QueryParameters()
            {
                ReturnGeometry = gdbFeatureTable.HasGeometry,
                WhereClause = whereClause
            };
            var features = (await gdbFeatureTable.QueryFeaturesAsync(query)).ToList();

            if (features.Any())
            {
                relationships = new ObservableCollection<EFHierarchicalResultItem>();

                // This is the column name. The Graphic is built from the feature's own attributes,
                // so it is keyed by column names here.
                string objectIDName = gdbFeatureTable.ObjectIdField;
                // An empty or null result leaves every label as the literal "Null".
                string displayFieldName = EFUtils.SafeGetDisplayFieldName(gdbFeatureTable.LayerInfo, gdbFeatureTable);
                foreach (Esri.ArcGISRuntime.Data.Feature feat in features)
                {
                    //note - the feature may not have geometry (just attributes) so set the geometry to the parentFeatures geometry
                    Graphic graphic = new Graphic((feat.Geometry == null ? parentFeatureItem.Feature.Geometry : feat.Geometry),
                        feat.Attributes);

                    // Stays "Null" when there is no display field or the feature's value for it is
                    // null.
                    string displayLabel = "Null";

                    if (!string.IsNullOrEmpty(displayFieldName))
                        displayLabel = graphic.Attributes[displayFieldName] == null
                            ? "Null"
                            : graphic.Attributes[displayFieldName].ToString();

                    EFHierarchicalResultItem item = new EFHierarchicalResultItem();
                    // Indexing a dictionary throws if the object id column is missing, and
                    // Convert.ToInt32 throws for a value that cannot be converted. Either failure
                    // aborts the whole result.
                    item.ObjectID = Convert.ToInt32(graphic.Attributes[objectIDName]);
                    item.ItemSublabel = gdbFeatureTable.LayerInfo.ServiceLayerName;
                    item.ItemIcon = ConfigManager.GeneralAppSettings.FeatureIcon;
                    item.DisplayFieldName = displayFieldName;
                    item.Feature = graphic;
                    // ServiceLayerId is cast to int to fit the item's LayerID.
                    item.LayerID = (int)gdbFeatureTable.LayerInfo.ServiceLayerId;
                    item.LayerName = gdbFeatureTable.LayerInfo.ServiceLayerName;
                    // Ties each related feature to the relationship node that requested it, so it
                    // appears as that node's child.
                    item.ParentItemId = relationshipItem.ItemId;
                    item.ItemLabel = displayLabel;
                    item.FeatureTable = gdbFeatureTable;

                    // Builds an ordered attribute dictionary for this layer name. The decoding and
                    // alias steps below work on this dictionary, not on the feature.
                    item.OriginalAttributes = EFUtils.CustomFieldTablesOrdering(item.LayerName, item.Feature.Attributes);

                    // The decode calls return nothing, so they change the dictionary passed to
                    // them. Running them first means the alias dictionary built next gets decoded
                    // values.
                    EFUtils.DecodeSubTypes(feat.FeatureTable, item.OriginalAttributes);
                    EFUtils.DecodeCodedValues(feat.FeatureTable, item.OriginalAttributes);

                    item.OriginalAliasAttributes = EFUtils.SetAttributeKeysToColumnName(gdbFeatureTable, item.OriginalAttributes);

                    // Each configured exclusion field is removed by name, ignoring case, from both
                    // the alias dictionary and the graphic, so it shows in neither.
                    foreach (string field in ConfigManager.IdentifyToolSettings.ExclusionFields)
                    {
                        EFUtils.DictionaryCaseInsensitiveDelete(item.OriginalAliasAttributes, field);
                        EFUtils.DictionaryCaseInsensitiveDelete(item.Feature.Attributes, field);
                    }

                    //Add the item to the Observable Collection
                    relationships.Add(item);
                }
            }

            return relationships;
        }

        //Get many to many relationships
        private static async Task<ObservableCollection<EFHierarchicalResultItem>>
            GetManyToManyRelationship(EFHierarchicalResultItem parentFeatureItem,
                EFHierarchicalResultItem relationshipItem, EFRelationship relationship)
        {
            // Many-to-many runs two queries. The intermediate table named after the relationship
            // gives the link rows for the parent, and their distinct keys then select rows in the
            // target class.
            ObservableCollection<EFHierarchicalResultItem> relationships =
                new ObservableCollection<EFHierarchicalResultItem>();
            string whereClause = string.Empty;

            var gdb = parentFeatureItem.FeatureTable.Geodatabase;
            // The intermediate table must exist under the relationship's Name, or an exception is
            // thrown.
            GeodatabaseFeatureTable intermediateFeatureTable = gdb.GeodatabaseFeatureTable(relationship.Name);
            GeodatabaseFeatureTable parentFeatureTable = parentFeatureItem.FeatureTable;

            if (intermediateFeatureTable == null)
                throw new Exception("Could not find intermediate table " + relationship.Name + " ...");

            // Direction comes from comparing the parent's LayerName to OriginClass, ignoring case.
            // Any other name makes the parent the destination.
            bool originToDestination = (parentFeatureItem.LayerName.ToLower() == relationship.OriginClass.ToLower());
            if (originToDestination)
            {
                string a1 = relationship.OriginForeignKey;
                // The helper's string is put after " = " without quotes, so any quoting the column
                // type needs has to come from GetAttributeKeyValue.
                string b1 =
                    await EFUtils.GetAttributeKeyValue(parentFeatureTable, parentFeatureItem.OriginalAttributes, relationship.OriginPrimaryKey);
                whereClause = a1 + " = " + b1;
            }
            else
            {
                string a2 = relationship.DestinationForeignKey;
                string b2 = await EFUtils.GetAttributeKeyValue(parentFeatureTable, parentFeatureItem.OriginalAttributes, 
                    relationship.DestinationPrimaryKey);
                whereClause = a2 + " = " + b2;
            }

            // Geometry is not requested because the intermediate rows only carry keys.
            QueryParameters query = new QueryParameters()
            {
                ReturnGeometry = false,
                WhereClause = whereClause
            };

            var features = (await intermediateFeatureTable.QueryFeaturesAsync(query)).ToList();

            //We have some records to process
            if (features.Any())
            {
                // The target table is looked up only when link rows exist. A missing table then
                // throws instead of returning empty.
                GeodatabaseFeatureTable serviceFeatureTable;
                if (originToDestination) //we want the destination table
                {
                    serviceFeatureTable = gdb.GeodatabaseFeatureTable(relationship.DestinationClass);
                    if (serviceFeatureTable == null)
                        throw new Exception("Could not find related table " + relationship.DestinationClass + " ...");
                }
                else //we want the origin table
                {
                    serviceFeatureTable = gdb.GeodatabaseFeatureTable(relationship.OriginClass);
                    if (serviceFeatureTable == null)
                        throw new Exception("Could not find related table " + relationship.OriginClass + " ...");
                }

                //Build the query based upon OriginatingTable/Foreign
                List<string> keyValues = new List<string>();
                // Collects the far-side key from each link row, keeping each distinct value once
                // in first-seen order.
                foreach (var feat in features)
                {
                    string b = string.Empty;
                    //only get the related records that match foreign --> primary key values
                    if (originToDestination)
                    {
                        b = await EFUtils.GetAttributeKeyValue(intermediateFeatureTable, feat.Attributes, relationship.DestinationForeignKey);
                    }
                    else
                    {
                        b = await EFUtils.GetAttributeKeyValue(intermediateFeatureTable, feat.Attributes, relationship.OriginForeignKey);
                    }

                    if (keyValues.Contains(b) == false)
                    {
                        keyValues.Add(b);
                    }
                }

                string whereClause2 = string.Empty;
                // keyValues always has at least one entry here, because every link row adds its
                // key if it is new. So the IN form below is built only with two or more values.
                if (keyValues.Count == 1)
                {
                    whereClause2 = " = " + keyValues[0];
                }
                else
                {
                    // For example, keys 7, 7, 9 reduce to [7, 9] and give " in (7,9)". A single
                    // key 7 gives " = 7".
                    foreach (string s in keyValues)
                    {
                        if (whereClause2 == string.Empty)
                        {
                            whereClause2 = " in (" + s;
                        }
                        else
                        {
                            whereClause2 = whereClause2 + "," + s;
                        }
                    }

                    whereClause2 = whereClause2 + ")";
                }

                // The column name goes in front last, giving for example DESTID in (7,9) when
                // going from origin to destination.
                if (originToDestination)
                {
                    whereClause2 = relationship.DestinationPrimaryKey + whereClause2;
                }
                else
                {
                    whereClause2 = relationship.OriginPrimaryKey + whereClause2;
                }

                //Initialise the query parameters object
                QueryParameters query2 = new QueryParameters()
                {
                    ReturnGeometry = serviceFeatureTable.HasGeometry,
                    WhereClause = whereClause2
                };

                var features2 = (await serviceFeatureTable.QueryFeaturesAsync(query2)).ToList();

                //We have some records to process
                if (features2.Any())
                {
                    relationships = new ObservableCollection<EFHierarchicalResultItem>();
                    // Both names go through FindAliasFromColumnName so they match the attribute
                    // keys the graphic has after SetAttributeKeysToAliasName.
                    string objectIDName1 =
                        EFUtils.FindAliasFromColumnName(serviceFeatureTable.LayerInfo,
                            serviceFeatureTable.ObjectIdField);
                    string displayFieldName = EFUtils.FindAliasFromColumnName(serviceFeatureTable.LayerInfo,
                        EFUtils.SafeGetDisplayFieldName(serviceFeatureTable.LayerInfo, serviceFeatureTable));
                    foreach (Feature f in features2)
                    {
                        //note - the feature may not have geometry (just attributes) so set the geometry to the parentFeatures geometry
                        Graphic graphic = new Graphic((f.Geometry == null ? parentFeatureItem.Feature.Geometry : f.Geometry),
                            f.Attributes);

                        //convert the attributes to alias names
                        EFUtils.SetAttributeKeysToAliasName(serviceFeatureTable, graphic);
                        EFHierarchicalResultItem item = new EFHierarchicalResultItem();
                        // Uses the converted object id name, because the graphic's keys were
                        // renamed just before. Convert.ToInt32 throws if the value cannot be
                        // converted.
                        item.ObjectID = Convert.ToInt32(graphic.Attributes[objectIDName1]);
                        item.ItemSublabel = serviceFeatureTable.LayerInfo.ServiceLayerName;
                        item.ItemIcon = ConfigManager.GeneralAppSettings.FeatureIcon;
                        item.DisplayFieldName = displayFieldName;
                        item.Feature = graphic;
                        item.LayerID = (int)serviceFeatureTable.LayerInfo.ServiceLayerId;
                        item.LayerName = serviceFeatureTable.LayerInfo.ServiceLayerName;
                        item.ParentItemId = relationshipItem.ItemId;

                        // Built from the renamed graphic attributes, so its keys may differ from
                        // the one-to-many path, which uses the feature's raw keys.
                        item.OriginalAttributes =
                            EFUtils.CustomFieldTablesOrdering(item.LayerName, item.Feature.Attributes);

                        EFUtils.DecodeSubTypes(f.FeatureTable, item.OriginalAttributes);
                        EFUtils.DecodeCodedValues(f.FeatureTable, item.OriginalAttributes);

                        item.OriginalAliasAttributes =
                            EFUtils.SetAttributeKeysToColumnName(serviceFeatureTable, item.OriginalAttributes);

                        //set the item label
                        item.ItemLabel = "Null";
                        // ContainsKey uses the dictionary's own key comparison. If the display
                        // field is not found, the label stays "Null".
                        if (item.OriginalAliasAttributes.ContainsKey(displayFieldName))
                        {
                            item.ItemLabel = item.OriginalAliasAttributes[displayFieldName] == null
                                ? "Null"
                                : item.OriginalAliasAttributes[displayFieldName].ToString();
                        }

                        foreach (string field in ConfigManager.IdentifyToolSettings.ExclusionFields)
                        {
                            EFUtils.DictionaryCaseInsensitiveDelete(item.OriginalAliasAttributes, field);
                            EFUtils.DictionaryCaseInsensitiveDelete(item.Feature.Attributes, field);
                        }

                        //Add the item to the Observable Collection
                        relationships.Add(item);
                    }
                }
            }

            return relationships;
        }

        /// <summary>
        /// Returns null, not an empty collection, when no relationship is found. Callers must treat
        /// null as "none". Only the first operational layer whose Label exactly equals
        /// mapServiceName (case-sensitive) is searched, and the loop then stops.
        /// </summary>
        public static ObservableCollection<EFHierarchicalResultItem> GetPossibleRelationships(string mapServiceName,
            string layerName, long parentItemId, Feature feature = null)
        {
            // Stays null until the first match, so the service-defined fallback below runs only
            // when the configuration produced nothing.
            ObservableCollection<EFHierarchicalResultItem> relationships= null;

            try
            {
                //Check - if we are using the Relationship defined in Config
                foreach (var configMapService in ConfigManager.OperationalLayers)
                {
                    if (mapServiceName == configMapService.Label)
                    {
                        foreach (EFRelationship efRelationship in configMapService.Relationships)
                        {
                            // A relationship qualifies when the layer is its origin or its
                            // destination, ignoring case.
                            if ((efRelationship.OriginClass.ToLower() == layerName.ToLower()) ||
                                (efRelationship.DestinationClass.ToLower() == layerName.ToLower()))
                            {
                                if (relationships == null)
                                {
                                    relationships = new ObservableCollection<EFHierarchicalResultItem>();
                                }

                                EFHierarchicalResultItem item = new EFHierarchicalResultItem();
                                // The forward path label is used when the layer is the origin;
                                // otherwise the backward path label is used.
                                item.ItemLabel = (efRelationship.OriginClass.ToLower() == layerName.ToLower()
                                    ? efRelationship.ForwardPathLabel
                                    : efRelationship.BackwardPathLabel);
                                item.ItemIcon = ConfigManager.GeneralAppSettings.RelationshipsIcon;
                                // Config-based nodes store the relationship name in LayerName and
                                // set no Relationship. GetRelatedFeatures later matches this name
                                // against the configuration.
                                item.LayerName = efRelationship.Name;
                                item.ParentItemId = parentItemId;
                                item.SubItems = new ObservableCollection<EFHierarchicalResultItem>();
                                relationships.Add(item);
                            }
                        }

                        break;
                    }
                }
            }
            catch
            {
            }

            //Check - if we are using the Relationship defined in the service!!!
            if (relationships == null && feature != null)
            {
                try
                {
                    relationships = GetRelationshipsForFeature(feature, parentItemId);
                }
                catch
                {
                }
            }

            return relationships;
        }

        /// <summary>
        /// Returns null when the feature's table is not a GeodatabaseFeatureTable or the layer has
        /// no relationship infos. It returns an empty collection when infos exist but none could be
        /// resolved.
        /// </summary>
        private static ObservableCollection<EFHierarchicalResultItem> GetRelationshipsForFeature(
            Feature feature, long parentItemId)
        {
            ObservableCollection<EFHierarchicalResultItem> relationships = null;

            //Check - if we are using the Relationship defined in the service!!!

            //Step 1 - Check the parent feature has some relations
            ArcGISFeatureTable ft = null;
            GeodatabaseFeatureTable gft = null;

            try
            {
                // A failed cast throws and is caught. ft may then be set while gft is null, and
                // the check below returns null in that case.
                ft = (ArcGISFeatureTable) feature.FeatureTable;
                gft = (GeodatabaseFeatureTable) ft;
            }
            catch
            {
            }

            if (ft != null && gft != null)
            {
                Geodatabase geodatabase = gft.Geodatabase;
                // The collection is created on the first relationship info, before knowing whether
                // its related table resolves.
                foreach (RelationshipInfo relationshipInfo in ft.LayerInfo.RelationshipInfos)
                {
                    if (relationships == null)
                    {
                        relationships = new ObservableCollection<EFHierarchicalResultItem>();
                    }

                    //Step 2 - Retrieve the related feature

                    // for some reason, the relationship feature table has no field data, so need to get the related feature table from the related table Id
                    GeodatabaseFeatureTable relatedFeatureTable = geodatabase.GeodatabaseFeatureTable(relationshipInfo.RelatedTableId);
                    
                    // if using offline editing, get the proper geodatabase feature table with populated fields
                    if (relatedFeatureTable != null)
                    {
                        // If several layers share the table name, the last one wins. Names are
                        // compared exactly (case-sensitive).
                        foreach(var layer in LayerObserver.Instance.GetFeatureLayers())
                        {
                            if(layer.FeatureTable.TableName.Equals(relatedFeatureTable.TableName))
                            {
                                relatedFeatureTable = (GeodatabaseFeatureTable)layer.FeatureTable;
                            }
                        }

                        EFHierarchicalResultItem item = new EFHierarchicalResultItem();
                        // The node is labelled with the related table's display name, while
                        // LayerName holds the relationship name used for later lookups.
                        item.ItemLabel = relatedFeatureTable.DisplayName;
                        item.ItemIcon = ConfigManager.GeneralAppSettings.RelationshipsIcon;
                        item.LayerName = relationshipInfo.Name;
                        item.ParentItemId = parentItemId;
                        item.SubItems = new ObservableCollection<EFHierarchicalResultItem>();

                        // only set the relationship once
                        try
                        {
                            // The EFRelationship constructor receives the origin table second and
                            // the destination table third. When this feature's table plays the
                            // Origin role it goes second; otherwise the related table does.
                            if (relationshipInfo.Role == RelationshipRole.Origin)
                            {
                                item.Relationship = new EFRelationship(relationshipInfo, gft, relatedFeatureTable);
                            }
                            else
                            {
                                item.Relationship = new EFRelationship(relationshipInfo, relatedFeatureTable, gft);
                            }
                            // Added only after the constructor succeeds, so a failing relationship
                            // never appears as a node.
                            relationships.Add(item);
                        }
                        catch
                        {
                            // some domain exception for offline editing, skip and do not add this relationship
                        }
                    }
                }
            }

            return relationships;
        }
        
        // for a given relationship, get the related feature layer features
        // called by the RelationshipPopup.cs Class which supports the Info Tool dialog
        public static async Task<ObservableCollection<EFHierarchicalResultItem>> GetRelatedFeatures(
            EFHierarchicalResultItem relationshipItem, ObservableCollection<EFHierarchicalResultItem> identifyItems)
        {
            // Three stages run in order: relationships of the configured service matching the
            // parent's context, then the Relationship stored on the node, then every configured
            // relationship with the same name. Each later stage runs only while the result is null
            // or empty.
            ObservableCollection<EFHierarchicalResultItem> relatedItems = null;

            //Get the current Parent item that identified a relationship member
            EFHierarchicalResultItem parentFeatureItem =
                EFUtils.GetHierarchicalResultItemById(relationshipItem.ParentItemId, identifyItems);

            //For what ever item is in the View at the moment - check for Relationships
            //from that layer in the configuration.settings
            foreach (var hri in identifyItems)
            {
                // parentFeatureItem is read here without a null check, so the parent must be found
                // in identifyItems. Only top-level items whose id is the parent's ParentItemId, or
                // whose direct children include that id, select a service.
                if (hri.ItemId == parentFeatureItem.ParentItemId || hri.SubItems.Any(si => si.ItemId == parentFeatureItem.ParentItemId))
                {
                    foreach (var configMapService in ConfigManager.OperationalLayers)
                    {
                        // Services are matched to the item's LayerName ignoring case. Every
                        // matching relationship is queried, and the last result overwrites earlier
                        // ones.
                        if (hri.LayerName.ToUpper() == configMapService.Label.ToUpper())
                        {
                            foreach (EFRelationship efRelationship in configMapService.Relationships)
                            {
                                if (efRelationship.Name.ToLower() == relationshipItem.LayerName.ToLower())
                                {
                                    switch (efRelationship.Cardinality.ToUpper())
                                    {
                                        case "1:1":
                                        case "1:M":
                                            relatedItems = await GetOneToManyRelationship(parentFeatureItem,
                                                relationshipItem, efRelationship);
                                            break;

                                        case "M:M":
                                            relatedItems = await GetManyToManyRelationship(parentFeatureItem,
                                                relationshipItem, efRelationship);
                                            break;

                                        // Here an unknown cardinality throws out of the method
                                        // before the fallback stages run, because this stage has
                                        // no catch.
                                        default:
                                            throw new Exception("Unknown cardinalty of " + efRelationship.Cardinality +
                                                                " found for relationship " + efRelationship.Name +
                                                                " ...");
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The Relationship stored on the node, set by GetRelationshipsForFeature, is tried
            // next. Its errors are swallowed so the last stage can still run.
            if (relatedItems == null || relatedItems.Count == 0)
            {
                try
                {
                    relatedItems = await GetRelatedFeaturesViaRelationshipInfo(relationshipItem, parentFeatureItem);
                }
                catch
                {
                }
            }

            // The last stage ignores which service the parent belongs to. It queries every
            // configured relationship with the node's name, and the last match wins.
            if (relatedItems == null || relatedItems.Count == 0)
            {
                //If not - look through the relationships of all configured layers
                foreach (var config in ConfigManager.OperationalLayers)
                {
                    foreach (EFRelationship efRelationship in config.Relationships)
                    {
                        if (efRelationship.Name.ToLower() == relationshipItem.LayerName.ToLower())
                        {
                            string cardinality = efRelationship.Cardinality.ToUpper();

                            // Unlike the first stage, an unrecognised cardinality here is skipped
                            // silently instead of throwing.
                            if ("1:1".Equals(cardinality) ||
                                "1:M".Equals(cardinality))
                            {
                                relatedItems = await GetOneToManyRelationship(parentFeatureItem,
                                    relationshipItem, efRelationship);
                            }
                            else if ("M:M".Equals(cardinality))
                            {
                                relatedItems = await GetManyToManyRelationship(parentFeatureItem,
                                    relationshipItem, efRelationship);
                            }
                        }
                    }
                }
            }

            return relatedItems;
        }

        /// <summary>
        /// Returns an empty collection unless the node has a Relationship with a non-empty
        /// cardinality and the parent has a RealFeature. Unknown cardinalities also give an empty
        /// collection.
        /// </summary>
        private static async Task<ObservableCollection<EFHierarchicalResultItem>> GetRelatedFeaturesViaRelationshipInfo(
            EFHierarchicalResultItem relationshipItem, EFHierarchicalResultItem parentFeatureItem)
        {
            ObservableCollection<EFHierarchicalResultItem> relatedItems =
                new ObservableCollection<EFHierarchicalResultItem>();

            if (relationshipItem.Relationship != null && parentFeatureItem.RealFeature != null &&
                !String.IsNullOrEmpty(relationshipItem.Relationship.Cardinality))
            {
                EFRelationship efRelationship = relationshipItem.Relationship;
                switch (efRelationship.Cardinality.ToUpper())
                {
                    case "1:1":
                    case "1:M":
                        relatedItems = await GetOneToManyRelationship(parentFeatureItem, relationshipItem,
                            efRelationship);
                        break;

                    case "M:M":
                        relatedItems = await GetManyToManyRelationship(parentFeatureItem, relationshipItem,
                            efRelationship);
                        break;
                }
            }

            return relatedItems;
        }

        /// <summary>
        /// The parent is found in the same collection as the selected node, through the node's
        /// ParentItemId.
        /// </summary>
        public static async Task<ObservableCollection<EFHierarchicalResultItem>> GetRelatedFeatures2(
            EFHierarchicalResultItem selectedHierarchicalResultItem, ObservableCollection<EFHierarchicalResultItem> relatedItems)
        {
            //Get the related item that identified a relationship member
            EFHierarchicalResultItem parentFeatureItem =
                EFUtils.GetHierarchicalResultItemById(selectedHierarchicalResultItem.ParentItemId, relatedItems);

            //Get the related features
            return await GetGeodatabaseRelatedFeatures2(relatedItems, parentFeatureItem, selectedHierarchicalResultItem);
        }

        /// <summary>
        /// relationshipItem.Relationship must be set. It is read without a null check, and its
        /// cardinality picks the query helper.
        /// </summary>
        public static async Task<ObservableCollection<EFHierarchicalResultItem>> GetGeodatabaseRelatedFeatures2(ObservableCollection<EFHierarchicalResultItem> baseItems, EFHierarchicalResultItem parentFeatureItem, EFHierarchicalResultItem relationshipItem)
        {
            //Initialise
            ObservableCollection<EFHierarchicalResultItem> relatedItems = new ObservableCollection<EFHierarchicalResultItem>();

            //Check the Cardinality
            switch (relationshipItem.Relationship.Cardinality.ToUpper())
            {
                case "1:1":
                case "1:M":

                    relatedItems = await GetOneToManyRelationship(parentFeatureItem, relationshipItem,
                        relationshipItem.Relationship);
                    break;

                case "M:M":

                    relatedItems = await GetManyToManyRelationship(parentFeatureItem, relationshipItem,
                        relationshipItem.Relationship);
                    break;

                // Any cardinality other than 1:1, 1:M or M:M throws out to the caller.
                default:

                    //Front end validation should mean this never happens but if it does -
                    throw new Exception("Unknown cardinalty of " + relationshipItem.Relationship.Cardinality +
                                        " found for relationship " + relationshipItem.Relationship.Name);
            }

            //Set the isselectable at the last opportunity - by default isSelectable == false
            foreach (var item in relatedItems)
            {
                // Every returned item takes the relationship's IsSelectable value, overwriting its
                // default.
                item.IsSelectable = relationshipItem.Relationship.IsSelectable;
            }

            return relatedItems;
        }

        /// <summary>
        /// Finds the relationship by name, ignoring case, first among configured relationships
        /// touching the feature's table, then among the layer's own relationship infos. It returns
        /// an empty list when neither finds it or the cardinality is unknown.
        /// </summary>
        public static async Task<List<Feature>> GetRelatedRecordsAsync(Feature fromFeature, string relationshipName)
        {
            List<Feature> relatedFeatures = new List<Feature>();

            EFRelationship relationship = null;
            //For what ever item is in the View at the moment - check for Relationships
            //from that layer in the configuration.settings
            HashSet<string> parentName = new HashSet<string>();
            parentName.Add(fromFeature.FeatureTable.DisplayName.ToLower());
            parentName.Add(fromFeature.FeatureTable.TableName.ToLower());
            parentName.Add(fromFeature.FeatureTable.FeatureLayer?.Name.ToLower());

            foreach (var configMapService in ConfigManager.OperationalLayers)
            {
                foreach (EFRelationship efRelationship in configMapService.Relationships)
                {
                    if (parentName.Contains(efRelationship.OriginClass.ToLower()) ||
                        parentName.Contains(efRelationship.DestinationClass.ToLower()))
                    {
                        if (relationshipName.ToLower().Equals(efRelationship.Name.ToLower()))
                        {
                            relationship = efRelationship;
                            // This breaks only the inner loop. The check after it stops the outer
                            // loop, so the first configured match wins.
                            break;
                        }
                    }
                }

                if (relationship != null) break;
            }

            if(relationship == null)
            {
                // -1 is passed as the parent id because these nodes are used only to read their
                // Relationship.
                ObservableCollection<EFHierarchicalResultItem> relationships = GetRelationshipsForFeature(fromFeature, -1);

                if(relationships != null)
                {
                    foreach(var rel in relationships)
                    {
                        // GetRelationshipsForFeature adds only nodes whose Relationship was built,
                        // so rel.Relationship is never null here.
                        if(rel.Relationship.Name.ToLower().Equals(relationshipName.ToLower()))
                        {
                            relationship = rel.Relationship;
                            break;
                        }
                    }
                }
            }

            if(relationship != null)
            {
                string cardinality = relationship.Cardinality.ToUpper();
                if ("1:1".Equals(cardinality) || "1:M".Equals(cardinality))
                {
                    var features = await GetOneToManyRelationship(fromFeature, relationship);
                    relatedFeatures = features;
                }
                else if ("M:M".Equals(cardinality))
                {
                    var features = await GetManyToManyRelationship(fromFeature, relationship);
                    relatedFeatures = features;
                }
            }

            return relatedFeatures;
        }

        //Get one to many relationships
        private static async Task<List<Feature>> GetOneToManyRelationship(Feature startFeature,
                EFRelationship relationship)
        {
            // Uses the same key and quoting rules as the item-based one-to-many helper, but a
            // missing table, field type or key value yields an empty list instead of an exception.
            // The table is not loaded first.
            List<Feature> relatedFeatures = new List<Feature>();

            FieldType? fieldtype = null;
            string whereClause = null;
            // The cast throws if the feature's table is not a GeodatabaseFeatureTable, and the
            // exception goes to the caller.
            var gdb = ((GeodatabaseFeatureTable)startFeature.FeatureTable).Geodatabase;

            HashSet<string> parentName = new HashSet<string>();
            parentName.Add(startFeature.FeatureTable.DisplayName.ToLower());
            parentName.Add(startFeature.FeatureTable.TableName.ToLower());
            parentName.Add(startFeature.FeatureTable.FeatureLayer?.Name.ToLower());

            GeodatabaseFeatureTable gdbFeatureTable;
            if (parentName.Contains(relationship.OriginClass.ToLower()))
            {
                gdbFeatureTable = gdb.GeodatabaseFeatureTable(relationship.DestinationClass);
                if (gdbFeatureTable != null)
                {
                    fieldtype = await EFUtils.GetFieldType(gdbFeatureTable, relationship.OriginForeignKey);
                    if (fieldtype != null)
                    {
                        object value2 = EFUtils.DictionaryCaseInsensitiveSearch(startFeature.Attributes,
                            relationship.OriginPrimaryKey);
                        if (value2 != null)
                        {
                            // Formats without spaces. For example, Text gives PARENTID='O''Neil',
                            // a Guid gives PARENTID='{...}' in upper case, and a number gives
                            // PARENTID=42.
                            if (fieldtype == FieldType.Text)
                                whereClause = string.Format("{0}='{1}'", relationship.OriginForeignKey, value2.ToString().Replace("'", "''"));
                            else if (fieldtype == FieldType.Guid || fieldtype == FieldType.GlobalID)
                                whereClause = string.Format("{0}='{1}'", relationship.OriginForeignKey, "{" + value2.ToString().ToUpper() + "}");
                            else
                                whereClause = string.Format("{0}={1}", relationship.OriginForeignKey, value2);
                        }
                    }
                }
            }
            else
            {
                gdbFeatureTable = gdb.GeodatabaseFeatureTable(relationship.OriginClass);
                if (gdbFeatureTable != null)
                {
                    fieldtype = await EFUtils.GetFieldType(gdbFeatureTable, relationship.OriginPrimaryKey);
                    if (fieldtype != null)
                    {
                        object value2 = EFUtils.DictionaryCaseInsensitiveSearch(startFeature.Attributes,
                            relationship.OriginForeignKey);
                        if (value2 != null)
                        {
                            if (fieldtype == FieldType.Text)
                                whereClause = string.Format("{0}='{1}'", relationship.OriginPrimaryKey, value2.ToString().Replace("'", "''"));
                            else if (fieldtype == FieldType.Guid || fieldtype == FieldType.GlobalID)
                                whereClause = string.Format("{0}='{1}'", relationship.OriginPrimaryKey, "{" + value2.ToString().ToUpper() + "}");
                            else
                                whereClause = string.Format("{0}={1}", relationship.OriginPrimaryKey, value2);
                        }
                    }
                }
            }

            // whereClause is set only after gdbFeatureTable was found. This check therefore also
            // keeps a null table from being queried.
            if (!string.IsNullOrEmpty(whereClause))
            {
                QueryParameters query = new QueryParameters()
                {
                    ReturnGeometry = gdbFeatureTable.HasGeometry,
                    WhereClause = whereClause
                };

                var features = (await gdbFeatureTable.QueryFeaturesAsync(query));
                foreach (Feature feat in features)
                {
                    relatedFeatures.Add(feat);
                }
            }

            return relatedFeatures;
        }

        //Get many to many relationships
        private static async Task<List<Feature>> GetManyToManyRelationship(Feature startFeature,
                EFRelationship relationship)
        {
            // Follows the same two-query path as the item-based many-to-many helper. A missing
            // intermediate or target table yields an empty list instead of an exception.
            List<Feature> relatedFeatures = new List<Feature>();

            string whereClause = null;
            GeodatabaseFeatureTable gdbStartFeatureTable = (GeodatabaseFeatureTable)startFeature.FeatureTable;
            var gdb = gdbStartFeatureTable.Geodatabase;
            GeodatabaseFeatureTable intermediateFeatureTable = gdb.GeodatabaseFeatureTable(relationship.Name);
            if (intermediateFeatureTable != null)
            {
                HashSet<string> parentName = new HashSet<string>();
                parentName.Add(startFeature.FeatureTable.DisplayName.ToLower());
                parentName.Add(startFeature.FeatureTable.TableName.ToLower());
                parentName.Add(startFeature.FeatureTable.FeatureLayer?.Name.ToLower());
                // Direction uses the same name set as one-to-many, not the LayerName comparison
                // used by the item-based version.
                bool originToDestination = parentName.Contains(relationship.OriginClass.ToLower());

                if (originToDestination)
                {
                    string a1 = relationship.OriginForeignKey;
                    string b1 = await EFUtils.GetAttributeKeyValue(gdbStartFeatureTable, startFeature.Attributes,
                        relationship.OriginPrimaryKey);
                    whereClause = a1 + " = " + b1;
                }
                else
                {
                    string a2 = relationship.DestinationForeignKey;
                    string b2 = await EFUtils.GetAttributeKeyValue(gdbStartFeatureTable, startFeature.Attributes,
                        relationship.DestinationPrimaryKey);
                    whereClause = a2 + " = " + b2;
                }

                QueryParameters query = new QueryParameters()
                {
                    ReturnGeometry = false,
                    WhereClause = whereClause
                };

                // Returns the link rows only, without geometry.
                var features = (await intermediateFeatureTable.QueryFeaturesAsync(query)).ToList();

                if (features.Any())
                {
                    GeodatabaseFeatureTable serviceFeatureTable;
                    if (originToDestination)
                    {
                        serviceFeatureTable = gdb.GeodatabaseFeatureTable(relationship.DestinationClass);
                    }
                    else
                    {
                        serviceFeatureTable = gdb.GeodatabaseFeatureTable(relationship.OriginClass);
                    }

                    if (serviceFeatureTable != null)
                    {
                        List<string> keyValues = new List<string>();
                        foreach (var feat in features)
                        {
                            string b = string.Empty;
                            if (originToDestination)
                            {
                                b = await EFUtils.GetAttributeKeyValue(intermediateFeatureTable, feat.Attributes,
                                    relationship.DestinationForeignKey);
                            }
                            else
                            {
                                b = await EFUtils.GetAttributeKeyValue(intermediateFeatureTable, feat.Attributes,
                                    relationship.OriginForeignKey);
                            }

                            // Deduplicates far-side keys. The list is never empty here because at
                            // least one link row exists.
                            if (keyValues.Contains(b) == false)
                            {
                                keyValues.Add(b);
                            }
                        }

                        string whereClause2 = string.Empty;
                        // For example, link keys 3, 5, 3 become [3, 5] and give "in (3,5)". One
                        // key gives "= 3".
                        if (keyValues.Count == 1)
                        {
                            whereClause2 = " = " + keyValues[0];
                        }
                        else
                        {
                            foreach (string s in keyValues)
                            {
                                if (whereClause2 == string.Empty)
                                {
                                    whereClause2 = " in (" + s;
                                }
                                else
                                {
                                    whereClause2 = whereClause2 + "," + s;
                                }
                            }

                            whereClause2 = whereClause2 + ")";
                        }

                        if (originToDestination)
                        {
                            whereClause2 = relationship.DestinationPrimaryKey + whereClause2;
                        }
                        else
                        {
                            whereClause2 = relationship.OriginPrimaryKey + whereClause2;
                        }

                        QueryParameters query2 = new QueryParameters()
                        {
                            ReturnGeometry = serviceFeatureTable.HasGeometry,
                            WhereClause = whereClause2
                        };

                        // The related features are returned as the query gives them, without
                        // decoding, renaming or exclusion filtering.
                        var features2 = (await serviceFeatureTable.QueryFeaturesAsync(query2));
                        foreach (Feature feat in features2)
                        {
                            relatedFeatures.Add(feat);
                        }
                    }
                }
            }

            return relatedFeatures;
        }
    }
}
