namespace Shared
{
    /// <summary>
    /// One index of a TableDefinition: its name, its column list as written between the
    /// parentheses of CREATE INDEX, and whether it is unique.
    /// </summary>
    public class IndexDefinition
    {
        private readonly string index;
        private readonly string fields;
        private readonly bool unique;

        public IndexDefinition(string index, string fields, bool unique)
        {
            this.index = index;
            this.fields = fields;
            this.unique = unique;
        }

        public bool IsUnique()
        {
            return unique;
        }

        public string GetIndex()
        {
            return index;
        }

        public string GetFields()
        {
            return fields;
        }
    }
}
