/*
 * Refers to one element of an array, held as the array plus one index per dimension, and reads and
 * writes that element through Value. The base is built with kind 13, and CopyFrom accepts only
 * sources of that kind, so only two references of this class exchange their state.
 */
using System;

internal sealed class ArrayElementReference : ReferenceValue
{
	private Array array;
	private int[] indices;

	public ArrayElementReference() : base(13) { }

	public Array GetArray()
	{
		return array;
	}

	public void SetArray(Array value)
	{
		array = value;
	}

	public int[] GetIndices()
	{
		return indices;
	}
	public void SetIndices(int[] value)
	{
		indices = value;
	}

	public override object Value
	{
		get
		{
			return GetArray().GetValue(GetIndices());
		}
		set
		{
			GetArray().SetValue(value, GetIndices());
		}
	}

	/// <summary>
	/// The clone shares the same array and the same indices array object, so both slots name the
	/// same element, and a later change to that indices array shows in both.
	/// </summary>
	public override StackSlot Clone()
	{
		ArrayElementReference result = new ArrayElementReference();
		result.SetArray(GetArray());
		result.SetIndices(GetIndices());
		result.SetFlags(GetFlags());
		result.SetSlotType(GetSlotType());
		return result;
	}
	public override StackSlot CopyFrom(StackSlot source)
	{
		// The slot type is set from source before the kind check, so it has already changed when
		// the exception is thrown.
		this.SetSlotType(source.GetSlotType());
		if (source.GetKind() == 13)
		{
			ArrayElementReference other = (ArrayElementReference)source;
			SetArray(other.GetArray());
			SetIndices(other.GetIndices());
			SetFlags(other.GetFlags());
		}
		else
		{
			throw new ArgumentOutOfRangeException();
		}
		return this;
	}
	/// <summary>
	/// Two references are the same when they hold the same array object and ArrayComparer.AreEqual
	/// accepts their index arrays. The cast throws InvalidCastException when value is some other
	/// kind of reference.
	/// </summary>
	public override bool IsSameAs(ReferenceValue value)
	{
		ArrayElementReference other = (ArrayElementReference)value;
		return GetArray() == other.GetArray() && ArrayComparer.AreEqual(GetIndices(), other.GetIndices());
	}
}
