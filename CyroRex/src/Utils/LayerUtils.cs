/*
 * Works out which service layer of the current map a work-order asset belongs to and returns that
 * layer's service layer name. GetLayerNameForFeature collects the feature layers EFUtils reports
 * for a feature class name; a single match wins outright, and among several the first with no
 * definition expression, or whose expression admits the asset, is chosen. IsFeatureInLayer decides
 * admission by building equality filters from the asset's global ID and key attributes, combining
 * each with the layer's definition expression and counting matches in the layer's table.
 * GetWorkOrderFeatureClassRefByWOTTIdAndFeatureClassName supplies the key field name for the key
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Data;
using static CyroRex.Components.ApplicationManager;
using CyroRex.Models.WorkManagement;
using Esri.ArcGISRuntime.Mapping;

namespace CyroRex.Utils
{
    public class LayerUtils
    {
        public async static Task<string> GetLayerNameForFeature(string featureClassName, Feature workAsset, string workOrderTaskTypeGlobalId, List<WorkOrderFeatureClassRef> workOrderFeatureClassRefs)
        {
            string assetLayerName = null;

            //find matching feature layers
            List<Layer> foundLayers = EFUtils.GetMapLayersByFeatureClassName(featureClassName);
            // Null entries and layers of other types are dropped; if none remain the method
            // returns null.
            List<FeatureLayer> foundFeatureLayers = new List<FeatureLayer>();

            foreach (Layer layer in foundLayers)
            {
                if (layer != null && layer is FeatureLayer)
                {
                    foundFeatureLayers.Add((FeatureLayer)layer);
                }
            }

            // The casts here and below expect a GeodatabaseFeatureTable behind each layer and
            // throw InvalidCastException for any other table type.
            if (foundFeatureLayers.Count == 1)
            {
                //single instance of featurelayer representing this FeatureClass
                assetLayerName = ((GeodatabaseFeatureTable)foundFeatureLayers[0].FeatureTable).LayerInfo.ServiceLayerName;
            }
            else if (foundFeatureLayers.Count > 1)
            {
                //multiple layers found with this featureclassname.  Determine exact layer the result belongs to
                foreach (var foundLayer in foundFeatureLayers)
                {
                     //check for a definitionexpression.  If there isn't one, just go with this layer
                    if (String.IsNullOrEmpty(foundLayer.DefinitionExpression))
                    {
                        assetLayerName = ((GeodatabaseFeatureTable)foundLayer.FeatureTable).LayerInfo.ServiceLayerName;
                        // Layers are checked in the order returned, so an unfiltered layer listed
                        // first is chosen before any filtered one after it.
                        break;
                    }
                    else if (await IsFeatureInLayer(foundLayer, workAsset, workOrderTaskTypeGlobalId, workOrderFeatureClassRefs))
                    {
                        assetLayerName = ((GeodatabaseFeatureTable)foundLayer.FeatureTable).LayerInfo.ServiceLayerName;
                        break;
                    }
                }
            }
            return assetLayerName;
        }
        private async static Task<bool> IsFeatureInLayer(FeatureLayer layer, Feature workAsset, string workOrderTaskTypeGlobalId, List<WorkOrderFeatureClassRef> workOrderFeatureClassRefs)
        {
            bool isInLayer = false;
            string defExpr = layer.DefinitionExpression;
            // A layer without a definition expression shows every feature of its table, so the
            // asset counts as inside it without a query.
            if (String.IsNullOrEmpty(defExpr))
            {
                isInLayer = true;
            }
            else
            {
                GeodatabaseFeatureTable aTable = (GeodatabaseFeatureTable)layer.FeatureTable;
                string workOrderAssetGlobalId = null;
                string workOrderAssetKey = null;

                //set up global_id_fields
                List<string> globalIdFields = new List<string>();

                // Attribute names are matched case-insensitively and null values are skipped; if
                // two names differ only by case, the later one in enumeration order wins.
                foreach (string key in workAsset.Attributes.Keys)
                {
                    object oVal = workAsset.GetAttributeValue(key);
                    if (oVal != null)
                    {
                        if (key.ToLower().Equals("asset_globalid"))
                        {
                            workOrderAssetGlobalId = String.Format("{0}", oVal);
                        }
                        else if (key.ToLower().Equals("asset_key"))
                        {
                            workOrderAssetKey = String.Format("{0}", oVal);
                        }
                    }
                }
                if (!String.IsNullOrEmpty(workOrderAssetGlobalId))
                {
                    if (!String.IsNullOrEmpty(aTable.GlobalIdField))
                    {
                        string globalField = aTable.GlobalIdField;
                        // The ID is uppercased, single quotes are doubled for the SQL literal and
                        // the result is wrapped in braces and quotes: asset_globalid abc-12 with
                        // global ID field GLOBALID gives GLOBALID='{ABC-12}'.
                        string strVal = String.Format("{0}", workOrderAssetGlobalId).ToUpper().Replace("'", "''");
                        strVal = "'{" + strVal + "}'";
                        globalIdFields.Add(String.Format("{0}={1}", globalField, strVal));
                    }
                    // Every field typed GlobalID also gets a filter of the same form.
                    foreach (var attField in aTable.Fields)
                    {
                        if (attField.FieldType == FieldType.GlobalID)
                        {
                            string globalField = attField.Name;
                            string strVal = String.Format("{0}", workOrderAssetGlobalId).ToUpper().Replace("'", "''");
                            strVal = "'{" + strVal + "}'";
                            globalIdFields.Add(String.Format("{0}={1}", globalField, strVal));
                        }
                    }
                }
                if (!String.IsNullOrEmpty(workOrderAssetKey))
                {
                    // Throws when the asset has no feature class attribute. When no reference
                    // matches, no key filter is added.
                    WorkOrderFeatureClassRef featureClassRef = GetWorkOrderFeatureClassRefByWOTTIdAndFeatureClassName(workOrderTaskTypeGlobalId, workAsset.Attributes[WorkManagementTool.WorkOrderAsset_FeatureClass_Name].ToString(), workOrderFeatureClassRefs);
                    // A null reference or an empty key field name means no key filter is added.
                    string keyField = featureClassRef?.FeatureClassKeyFieldName;

                    if (!String.IsNullOrEmpty(keyField))
                    {
                        keyField = keyField.ToLower();
                        foreach (var attField in aTable.Fields)
                        {
                            // Field names are compared in lowercase; the loop stops at the first
                            // matching field.
                            if (attField.Name.ToLower().Equals(keyField))
                            {
                                // Text fields get a quoted literal with doubled single quotes;
                                // other fields get the raw value only if it parses as an
                                // invariant-culture number, so key 42 yields ASSETID=42 while key
                                // A7 on a numeric field adds no filter.
                                if (attField.FieldType == FieldType.Text)
                                {
                                    globalIdFields.Add(String.Format("{0}='{1}'", attField.Name, workOrderAssetKey.Replace("'", "''")));
                                }
                                else if (double.TryParse(workOrderAssetKey, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                                {
                                    globalIdFields.Add(String.Format("{0}={1}", attField.Name, workOrderAssetKey));
                                }
                                break;
                            }
                        }
                    }
                }

                // Each filter is tried on its own, ANDed with the parenthesized definition
                // expression, e.g. GLOBALID='{ABC-12}' and (STATUS=1); the first non-zero count
                // proves membership, and with no filters at all the result stays false.
                foreach (string globalIdFilter in globalIdFields)
                {
                    string whereClasue = String.Format("{0} and ({1})", globalIdFilter, defExpr);

                    QueryParameters queryParameters = new QueryParameters();
                    queryParameters.WhereClause = whereClasue;
                    var totalFeatureCount = await aTable.QueryFeatureCountAsync(queryParameters);

                    if (totalFeatureCount > 0)
                    {
                        isInLayer = true;
                        break;
                    }
                }
            }
            return isInLayer;
        }

        /// <summary>
        /// Returns the first reference whose task-type ID and feature class name both equal the
        /// arguments, ignoring case via ToUpper; returns null when either argument is null or empty
        /// or nothing matches.
        /// </summary>
        public static WorkOrderFeatureClassRef GetWorkOrderFeatureClassRefByWOTTIdAndFeatureClassName(string WorkOrderTaskTypeGlobalId, string FeatureClassName, List<WorkOrderFeatureClassRef> workOrderFeatureClassRefs)
        {
            WorkOrderFeatureClassRef selectedWOFCREF = null;

            if (!String.IsNullOrEmpty(WorkOrderTaskTypeGlobalId) && !String.IsNullOrEmpty(FeatureClassName))
            {
                foreach (WorkOrderFeatureClassRef workOrderFeatureClassRef in workOrderFeatureClassRefs)
                {
                    var wottid = workOrderFeatureClassRef.WorkOrderTaskTypeGlobalId;
                    var featClassName = workOrderFeatureClassRef.FeatureClassName;

                    // References with no feature class name are skipped.
                    if (!String.IsNullOrEmpty(featClassName) && wottid.ToString().ToUpper().Equals(WorkOrderTaskTypeGlobalId.ToUpper()) && featClassName.ToUpper().Equals(FeatureClassName.ToUpper()))
                    {
                        selectedWOFCREF = workOrderFeatureClassRef;
                        break;
                    }
                }
            }
            return selectedWOFCREF;
        }
    }
}
