/*
 * Holds five integer layout values with fixed starting values and compares styles by value.
 * Equals, AreEqual and GetHashCode all use the same five values, so styles with equal values are
 * equal and hash alike. GetDefault returns one shared instance that can be changed through its
 * setters, and any such change is seen by every caller.
 */
using System;

internal sealed class LayoutStyle : IEquatable<LayoutStyle>
{
	private int opacity = 255;

	private int radius = 12;

	private int spacing = 96;

	private int padding = 10;

	private int margin = 4;

	private static readonly LayoutStyle defaultStyle = new LayoutStyle();

	public int GetOpacity()
	{
		return opacity;
	}

	public void SetOpacity(int value)
	{
		opacity = value;
	}

	public int GetRadius()
	{
		return radius;
	}

	public void SetRadius(int value)
	{
		radius = value;
	}

	public int GetSpacing()
	{
		return spacing;
	}

	public void SetSpacing(int value)
	{
		spacing = value;
	}

	public int GetPadding()
	{
		return padding;
	}

	public void SetPadding(int value)
	{
		padding = value;
	}

	public int GetMargin()
	{
		return margin;
	}

	public void SetMargin(int value)
	{
		margin = value;
	}

	public static LayoutStyle GetDefault()
	{
		return defaultStyle;
	}

	public override bool Equals(object obj)
	{
		return AreEqual(this, obj as LayoutStyle);
	}

	public bool Equals(LayoutStyle other)
	{
		return AreEqual(this, other);
	}

	public static bool AreEqual(LayoutStyle left, LayoutStyle right)
	{
		// The same reference, including both being null, counts as equal before any values are
		// compared.
		if (left == right)
		{
			return true;
		}
		if (left == null || right == null)
		{
			return false;
		}
		return left.GetOpacity() == right.GetOpacity() && left.GetRadius() == right.GetRadius() && left.GetSpacing() == right.GetSpacing() && left.GetPadding() == right.GetPadding() && left.GetMargin() == right.GetMargin();
	}

	public override int GetHashCode()
	{
		// Mixes the five values in a fixed order with a multiply-and-add step, so equal styles
		// give equal hashes.
		return ((((-8832819 + GetOpacity().GetHashCode()) * -1521134295 + GetRadius().GetHashCode()) * -1521134295 + GetSpacing().GetHashCode()) * -1521134295 + GetPadding().GetHashCode()) * -1521134295 + GetMargin().GetHashCode();
	}
}
