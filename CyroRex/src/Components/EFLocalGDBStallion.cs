/*
 * Wraps ArcGIS Runtime work on a local geodatabase: opening a .geodatabase file with its feature
 * tables loaded, querying those tables by where clause, object IDs or geometry, adding, updating
 * and deleting features and attachments, and unregistering the geodatabase from a sync service.
 * The class keeps no per-instance state, so each method acts only on the table or feature passed
 * in. Tables normally come from OpenGeodatabase and then GetGeodatabaseFeatureTable, which matches
 * table names case-insensitively. AddFeatures logs a failure and rethrows it, while
 * UnregisterGeodatabase returns quietly on any failure.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyroRex.Interfaces;
using Xamarin.Forms;
using Esri.ArcGISRuntime.Tasks.Offline;

namespace CyroRex.Components
{
    public class EFLocalGDBStallion
    {
        /// <summary>
        /// Resolved once through DependencyService when the type initializes and shared by every
        /// instance.
        /// </summary>
        static CyroRex.Interfaces.INLogLogger nlogLogger = Xamarin.Forms.DependencyService.Get<INLogManager>().GetLog();
        // Open a .geodatabase file stored on the device
        public async Task<Geodatabase> OpenGeodatabase(string path)
        {
            // Open a local geodatabase
            Geodatabase localGdb = await Esri.ArcGISRuntime.Data.Geodatabase.OpenAsync(path);

            // Tables are loaded one after another, so callers get tables whose fields, such as
            // ObjectIdField and GlobalIdField, are ready for the query and add methods.
            foreach (GeodatabaseFeatureTable gdbTable in localGdb.GeodatabaseFeatureTables)
            {
                await gdbTable.LoadAsync();
            }

            return localGdb;
        }


        public async Task<FeatureQueryResult> QueryFeatureTable(GeodatabaseFeatureTable geodatabaseFeatureTable, string whereClause)
        {
                QueryParameters queryParams = new QueryParameters();
                queryParams.WhereClause = whereClause;
                return await geodatabaseFeatureTable.QueryFeaturesAsync(queryParams);
        }

        public async Task<FeatureQueryResult> QueryFeatureTable(GeodatabaseFeatureTable geodatabaseFeatureTable, string whereClause, List<OrderBy> sortorders)
        {
            QueryParameters queryParams = new QueryParameters();
            queryParams.WhereClause = whereClause;
            // Entries are added in list order, so the first OrderBy is the primary sort key.
            foreach (Esri.ArcGISRuntime.Data.OrderBy order in sortorders)
                queryParams.OrderByFields.Add(order);

            return await geodatabaseFeatureTable.QueryFeaturesAsync(queryParams);
        }

        public async Task<FeatureQueryResult> QueryFeatureTableByIDs(GeodatabaseFeatureTable geodatabaseFeatureTable, long[] objectIDs)
        {
            QueryParameters queryParams = new QueryParameters();
            // Builds a comma-separated list: for IDs 3, 7 and 12, with object ID field F, the
            // clause becomes "F in (3,7,12)". An empty array leaves the list empty.
            string ids = string.Empty;
            foreach(long id in objectIDs)
            {
                if(ids == string.Empty)
                {
                    ids = id.ToString();
                }
                else
                {
                    ids = ids + "," + id.ToString();
                }
            }
            queryParams.WhereClause = geodatabaseFeatureTable.ObjectIdField + " in (" + ids + ")";
            return await geodatabaseFeatureTable.QueryFeaturesAsync(queryParams);
        }

        public async Task<FeatureQueryResult> QueryFeatureTable(GeodatabaseFeatureTable geodatabaseFeatureTable, Geometry geometry, SpatialRelationship spatialRelationship)
        {
                QueryParameters queryParams = new QueryParameters();
                queryParams.Geometry = geometry;
                queryParams.SpatialRelationship = spatialRelationship;
                return await geodatabaseFeatureTable.QueryFeaturesAsync(queryParams);   
        }

        /// <summary>
        /// A three-argument call binds to the overload above, because C# prefers the candidate that
        /// needs no default argument. This version runs only when a where clause is passed, and an
        /// empty clause leaves WhereClause unset so only the spatial filter applies.
        /// </summary>
        public async Task<FeatureQueryResult> QueryFeatureTable(GeodatabaseFeatureTable geodatabaseFeatureTable, Geometry geometry, SpatialRelationship spatialRelationship, string whereClause = "")
        {
            QueryParameters queryParams = new QueryParameters();
            queryParams.Geometry = geometry;
            queryParams.SpatialRelationship = spatialRelationship;
            if(whereClause != string.Empty)
            {
                queryParams.WhereClause = whereClause;
            }
            return await geodatabaseFeatureTable.QueryFeaturesAsync(queryParams);
        }

        public async Task UpdateFeature(GeodatabaseFeatureTable geodatabaseFeatureTable, Feature feature)
        {
            await geodatabaseFeatureTable.UpdateFeatureAsync(feature);
        }

        public async Task UpdateFeatures(GeodatabaseFeatureTable geodatabaseFeatureTable, IEnumerable<Feature> feature)
        {
            await geodatabaseFeatureTable.UpdateFeaturesAsync(feature);
        }

        public async Task AddFeature(GeodatabaseFeatureTable geodatabaseFeatureTable, Feature feature)
        {
                await geodatabaseFeatureTable.AddFeatureAsync(feature);
        }

        /// <summary>
        /// Returns the stored feature when it can be read back, otherwise the feature that was
        /// passed in. A failed add throws.
        /// </summary>
        public async Task<Feature> AddFeature(GeodatabaseFeatureTable geodatabaseFeatureTable, Feature featureToBeAdded, Boolean isReturnNewFeature = true)
        {
            // Binds to the two-parameter AddFeature, not to this method, so there is no recursion.
            // An add failure propagates before the try block starts.
            await AddFeature(geodatabaseFeatureTable, featureToBeAdded); 
            try
            {
                if (isReturnNewFeature)
                {
                    // Matches on the global ID. The attribute text is upper-cased and wrapped in
                    // braces and quotes, giving a clause of the form GlobalID = '{ABC...}'.
                    String whereClause = geodatabaseFeatureTable.GlobalIdField + " = '{" + featureToBeAdded.Attributes[geodatabaseFeatureTable.GlobalIdField].ToString().ToUpper() + "}'";
                    FeatureQueryResult featureQueryResult = await QueryFeatureTable(geodatabaseFeatureTable, whereClause);
                    // The stored row is used only when exactly one row matches. With zero or
                    // several matches, or any exception during the read-back, the method returns
                    // the feature that was passed in.
                    if (featureQueryResult.Count() == 1)
                        return featureQueryResult.ToArray()[0];
                }
                
            }
            catch (System.Exception)
            {
            }
            return featureToBeAdded;
        }
        public async Task<Feature> AddFeature(GeodatabaseFeatureTable geodatabaseFeatureTable,Dictionary<string,object> attributes, Geometry geometry)
        {
            // CreateFeature gives a feature with the table's schema. Attributes are then set by
            // key in dictionary order.
            Feature feature = geodatabaseFeatureTable.CreateFeature();
            foreach (var attribute in attributes)
            {
                feature.SetAttributeValue(attribute.Key, attribute.Value);
            }
            feature.Geometry = geometry;
            await geodatabaseFeatureTable.AddFeatureAsync(feature);
            // Returns the same object that was added, not a copy re-queried from the table.
            return feature;
        }

        public async Task AddFeatures(GeodatabaseFeatureTable geodatabaseFeatureTable, IEnumerable<Feature> features)
        {
            try { 
                await geodatabaseFeatureTable.AddFeaturesAsync(features);
            }
            catch (Exception exception)
            {
                // Logs the message and stack trace at trace level. The bare throw rethrows the
                // exception with its original stack.
                nlogLogger.Trace(exception.Message + " " + exception.StackTrace);
                throw;
            }
        }

        public async Task DeleteFeature(GeodatabaseFeatureTable geodatabaseFeatureTable, Feature feature)
        {
            await geodatabaseFeatureTable.DeleteFeatureAsync(feature);
        }

        public async Task DeleteFeature(GeodatabaseFeatureTable geodatabaseFeatureTable, Feature[] features)
        {
            // An empty array skips the table call entirely.
            if (features.Count() != 0)
            {
                await geodatabaseFeatureTable.DeleteFeaturesAsync(features);
            }
        }

        public GeodatabaseFeatureTable GetGeodatabaseFeatureTable(Geodatabase geodatabase, String tableName)
        {
            // Compares upper-cased names, so "Poles" matches "POLES". Returns the first match, or
            // null when no table matches.
            return geodatabase.GeodatabaseFeatureTables.FirstOrDefault(l => l.TableName.ToUpper() == tableName.ToUpper());
        }

        public async Task<IReadOnlyList<Attachment>> GetAttachments(Feature feature)
        {
            // The feature must be an ArcGISFeature. The as cast yields null for any other type.
            // The same applies to the two attachment methods below.
            return await (feature as ArcGISFeature).GetAttachmentsAsync();
        }

        public async Task<Attachment> AddAttachment(Feature feature, string name, string contentType, byte[] data)
        {
            return await (feature as ArcGISFeature).AddAttachmentAsync(name, contentType, data);
        }

        public async Task DeleteAttachments(Feature feature, List<Attachment> attachments)
        {
            await (feature as ArcGISFeature).DeleteAttachmentsAsync(attachments);
        }

        public async Task UnregisterGeodatabase(String geodatabasePath, Uri uri)
        {
            Geodatabase geodatabase = null;
            try
            {
                geodatabase = await OpenGeodatabase(geodatabasePath);
                // Uses the session credential from ApplicationManager to create a sync task for
                // the service at uri.
                GeodatabaseSyncTask geodatabaseSyncTask = await GeodatabaseSyncTask.CreateAsync(uri, ApplicationManager.SessionManager.Credential);

                await geodatabaseSyncTask.UnregisterGeodatabaseAsync(geodatabase);
                return;
            }

            catch
            {
                // Any failure, whether opening, creating the sync task or unregistering, ends the
                // method without reporting it to the caller.
                return;
            }
            finally
            {
                // Runs on success and on failure. The null check covers an open that failed before
                // a geodatabase was assigned.
                geodatabase?.Close();
                geodatabase = null;
            }
        }
    }
}
