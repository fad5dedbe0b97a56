/*
 * Holds a table name, trigger SQL and trigger name.
 */
namespace CyroRex.Models
{
    public class TriggerInfo
    {
        public string TableName { get; set; }
        public string TriggerSql { get; set; }
        public string TriggerName { get; set; }
        /// <summary>
        /// Note the parameter order, table then SQL then name, when calling.
        /// </summary>
        public TriggerInfo(string tabName, string sql, string trigName)
        {
            TableName = tabName;
            TriggerName = trigName;
            TriggerSql = sql;
        }
    }
}
