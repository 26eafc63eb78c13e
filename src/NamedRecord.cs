/// <summary>
/// Adds one private name field to RecordBase, and its constructor does nothing more.
/// </summary>
internal sealed class NamedRecord : RecordBase
{
	private string name;

	public NamedRecord()
	{
	}
}
