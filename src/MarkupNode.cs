using System.Collections.Generic;

/// <summary>
/// One node of a MarkupDocument. A node made without a value is a container: the document gives it
/// a child list when it is added. A node made with a value is a leaf.
/// </summary>
public sealed class MarkupNode
{
	private string name;
	private readonly string value;
	private readonly string prefix;
	private readonly bool container;
	private List<MarkupNode> parent;
	private List<MarkupNode> children;

	public MarkupNode(string name, string prefix)
	{
		this.name = name;
		this.prefix = prefix;
		container = true;
	}

	public MarkupNode(string name, string value, string prefix)
	{
		this.name = name;
		this.value = value;
		this.prefix = prefix;
	}

	public string GetName()
	{
		return name;
	}

	public void SetName(string value)
	{
		name = value;
	}

	public string GetValue()
	{
		return value;
	}

	/// <summary>
	/// The namespace prefix written before the name, or null.
	/// </summary>
	public string GetPrefix()
	{
		return prefix;
	}

	/// <summary>
	/// The attribute name of a leaf's tag. Attributes stay in the name as parsed, so a node holds
	/// none apart and this is null.
	/// </summary>
	public string GetAttributeName()
	{
		return null;
	}

	/// <summary>
	/// The attribute value that goes with GetAttributeName(); null as well.
	/// </summary>
	public string GetAttributeValue()
	{
		return null;
	}

	public bool IsContainer()
	{
		return container;
	}

	public List<MarkupNode> GetChildren()
	{
		return children;
	}

	public void SetChildren(List<MarkupNode> value)
	{
		children = value;
	}

	public void SetParent(List<MarkupNode> value)
	{
		parent = value;
	}
}
