/*
 * Holds the state of one node in a tree view: its caption, depth, position, selection and
 * expansion flags, several strings, its child items, its owner, and the WPF controls and brushes
 * used to draw it. The private fields are read and written only through the paired get and set
 * methods, which do no checks. The controls, children, owner and brushes are public fields that
 * anyone can assign directly.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;

public sealed class TreeItem {
	private string caption;

	private int depth;

	private int ordinal;

	private bool selected;

	private bool expanded;

	private string tooltip;

	private string hint;

	private string path;

	private string category;

	public Shared.TableDefinition Owner;

	public TextBlock LabelBlock;

	public TextBox EditBox;

	/// <summary>
	/// Not created here, so it stays null until it is assigned.
	/// </summary>
	public List<TreeItem> Children;

	public Brush Background;

	/// <summary>
	/// Each item creates its own red brush, so the brush is not shared between items.
	/// </summary>
	public SolidColorBrush HighlightBrush = new SolidColorBrush(Color.FromRgb(255, 0, 0));

	public string Name { get; set; }

	public string GetCaption() {
		return caption;
	}

	public void SetCaption(string value) {
		caption = value;
	}

	public int GetDepth() {
		return depth;
	}

	public void SetDepth(int value) {
		depth = value;
	}

	public int GetOrdinal() {
		return ordinal;
	}

	public void SetOrdinal(int value) {
		ordinal = value;
	}

	public bool IsSelected() {
		return selected;
	}

	public void SetSelected(bool value) {
		selected = value;
	}

	public bool IsExpanded() {
		return expanded;
	}

	public void SetExpanded(bool value) {
		expanded = value;
	}

	public string GetTooltip() {
		return tooltip;
	}

	public void SetTooltip(string value) {
		tooltip = value;
	}

	public string GetHint() {
		return hint;
	}

	public void SetHint(string value) {
		hint = value;
	}

	public string GetPath() {
		return path;
	}

	public void SetPath(string value) {
		path = value;
	}

	public string GetCategory() {
		return category;
	}

	public void SetCategory(string value) {
		category = value;
	}
}
