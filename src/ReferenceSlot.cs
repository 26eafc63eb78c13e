/// <summary>
/// A stack slot that refers to a storage place; its Value reads and writes that place.
/// </summary>
internal abstract class ReferenceSlot : StackSlot
{
	protected ReferenceSlot(int kind) : base(kind) { }
}

/// <summary>
/// A reference that the interpreter writes a call's receiver back through only when the receiver
/// is of a value type, because a reference-type receiver is already shared.
/// </summary>
internal abstract class SlotMarker : ReferenceSlot
{
	protected SlotMarker(int kind) : base(kind) { }
}

/// <summary>
/// A reference to a storage place that can be compared with another reference of its kind.
/// </summary>
internal abstract class ReferenceValue : ReferenceSlot
{
	private int flags;

	protected ReferenceValue(int kind) : base(kind) { }

	public int GetFlags()
	{
		return flags;
	}

	public void SetFlags(int value)
	{
		flags = value;
	}

	public abstract bool IsSameAs(ReferenceValue value);
}
