/*
 * Describes one change record with its ids, its change type, its geometry column and two table
 * names. The constructor cuts both table names down to their last dotted part.
 */
namespace CyroRex.Models
{
    public class ChangeInfo
    {
        public long RecordsetId { get; set; }
        public long ChangeType { get; set; }
        public long DatasetId { get; set; }

        public string TableName { get; set; }
        public string IncrementalTableName { get; set; }
        public string KeyFieldName { get; set; }
        public string GeometryColumnName { get; set; }


        public ChangeInfo(long recordsetId, long changeType, long datasetId, string tableName, string changeTableName, string geomColumn)
        {
            this.RecordsetId = recordsetId;
            this.ChangeType = changeType;
            this.DatasetId = datasetId;
            this.GeometryColumnName = geomColumn;

            // KeyFieldName is not set here and stays null until assigned.
            this.TableName = this.GetShortName(tableName);
            this.IncrementalTableName = this.GetShortName(changeTableName);
        }

        /// <summary>
        /// Splits the name on '.' and takes the last piece, so "OWNER.POLE" becomes "POLE". A name
        /// with no dot comes back whole, and a null name throws.
        /// </summary>
        private string GetShortName(string aName)
        {
            string[] fcNameParts = aName.Split('.');
            return fcNameParts[fcNameParts.Length - 1];
        }
    }
}
