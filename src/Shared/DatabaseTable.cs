/*
 * Holds one table name in a settable property and nothing more.
 */
namespace Shared
{
    public class DatabaseTable
    {
        public string Table { get; set; }
    }
}
