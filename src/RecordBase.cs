/// <summary>
/// Abstract and empty: it adds no fields, members or behaviour of its own.
/// </summary>
internal abstract class RecordBase
{
}
