using System;

/// <summary>
/// One entry of the interpreter's evaluation stack: a kind code, the type it is known by (or
/// null), and its value.
/// </summary>
internal abstract class StackSlot
{
	private readonly int kind;
	private Type type;

	protected StackSlot(int kind)
	{
		this.kind = kind;
	}

	public int GetKind()
	{
		return kind;
	}

	public Type GetSlotType()
	{
		return type;
	}

	public void SetSlotType(Type value)
	{
		type = value;
	}

	public abstract object Value { get; set; }

	public abstract StackSlot Clone();

	public abstract StackSlot CopyFrom(StackSlot source);

	public object GetValue()
	{
		return Value;
	}

	/// <summary>
	/// Takes the value of source, converted to this slot's type where it is a primitive or enum
	/// of another type, and returns this slot.
	/// </summary>
	public StackSlot Assign(StackSlot source)
	{
		object value = source.GetValue();
		Type target = GetSlotType();
		if (value != null && target != null && !target.IsInstanceOfType(value) && value is IConvertible)
		{
			if (target.IsEnum)
			{
				value = Enum.ToObject(target, value);
			}
			else if (target.IsPrimitive)
			{
				value = Convert.ChangeType(value, target);
			}
		}
		Value = value;
		return this;
	}

	/// <summary>
	/// A slot holding value as type. A value that is itself a slot, such as a reference that a
	/// call returned, is pushed as it is.
	/// </summary>
	public static StackSlot Create(object value, Type type)
	{
		StackSlot slot = value as StackSlot;
		if (slot == null)
		{
			slot = new BoxedSlot();
			slot.SetSlotType(type);
			slot.Value = value;
		}
		return slot;
	}

	private sealed class BoxedSlot : StackSlot
	{
		public BoxedSlot() : base(0) { }

		public override object Value { get; set; }

		public override StackSlot Clone()
		{
			return Create(Value, GetSlotType());
		}

		public override StackSlot CopyFrom(StackSlot source)
		{
			SetSlotType(source.GetSlotType());
			Value = source.GetValue();
			return this;
		}
	}
}
