using System.Collections.Generic;

namespace Shared
{
    /// <summary>
    /// What MyConnect.CreateTable makes: a table name, its fields (each a TreeItem whose caption is
    /// the field kind, Name the column, depth the length and selection the primary key) and its
    /// indexes.
    /// </summary>
    public class TableDefinition
    {
        private readonly string table;
        private readonly List<TreeItem> fields;
        private readonly List<IndexDefinition> indexes;

        public TableDefinition(string table, List<TreeItem> fields, List<IndexDefinition> indexes)
        {
            this.table = table;
            this.fields = fields;
            this.indexes = indexes;
        }

        public string GetTable()
        {
            return table;
        }

        public List<TreeItem> GetFields()
        {
            return fields;
        }

        public List<IndexDefinition> GetIndexes()
        {
            return indexes;
        }
    }
}
