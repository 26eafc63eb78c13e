/// <summary>
/// One statement parameter. It is bound by its position in the list, not by its name.
/// </summary>
public class QueryParameter
{
    public string Name { get; set; }
    public object Value { get; set; }

    public string GetName()
    {
        return Name;
    }

    public object GetValue()
    {
        return Value;
    }
}
