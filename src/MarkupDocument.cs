/*
 * Holds a tree of MarkupNode lists, parses it from file bytes and writes it back as indented tag
 * text. LoadFromFile passes the bytes to ParseMarkup. ParseMarkup drops comments and some
 * whitespace, chooses UTF-8 or the default encoding, splits off a header through ParseHeader, and
 * passes the first element to ParseElements, which builds the tree through AddNode. BuildText and
 * WriteNodes walk the tree in the same way, one into a string and one into a LogFile. Both use the
 * header, root name and charset that parsing recorded. FindChildrenByName and FindLeafByName
 * search the top level when given null.
 */
using System;
using System.Collections.Generic;

public sealed class MarkupDocument
{
	/// <summary>
	/// Top-level nodes. AddNode appends here when it is given a null parent.
	/// </summary>
	private readonly List<MarkupNode> rootNodes = new List<MarkupNode>();
	/// <summary>
	/// Set only through SetRootName, which ExtractRootAttributes also calls. While it is non-null,
	/// the first top-level container is written with rootFormat instead of a plain open tag.
	/// </summary>
	private string rootName = null;
	/// <summary>
	/// The text ParseHeader was given, trimmed, with a newline string appended. It is written
	/// before the first top-level container.
	/// </summary>
	private string header = null;
	/// <summary>
	/// Stays false until ParseMarkup finds a utf-8 marker, or until SetUseUtf8 is called.
	/// </summary>
	private bool useUtf8 = false;
	private string trimmedName;
	/// <summary>
	/// The characters that follow the charset key in the header, up to the next double quote. It is
	/// empty while no header containing the key has been parsed.
	/// </summary>
	private string charset = string.Empty;
	private string filePath = string.Empty;
	public MarkupDocument()
	{
	}
	/// <summary>
	/// A null parent puts the node at top level. If IsContainer() is true, the node gets a new child list
	/// and that list is returned for its children to go into; otherwise the list the node was added
	/// to is returned.
	/// </summary>
	public List<MarkupNode> AddNode(List<MarkupNode> parent, MarkupNode node)
	{
		node.SetParent(parent);
		// A name that starts with '<' is raw tag text. ExtractRootAttributes strips the brackets
		// from it and may split off a root name.
		if (node.GetName()[0] == '<')
		{
			ExtractRootAttributes(node);
		}
		if (node.IsContainer())
		{
			List<MarkupNode> children = new List<MarkupNode>();
			node.SetChildren(children);
			if (parent == null)
			{
				rootNodes.Add(node);
			}
			else
			{
				parent.Add(node);
			}
			return children;
		}
		else
		{
			if (parent == null)
			{
				rootNodes.Add(node);
				return rootNodes;
			}
			else
			{
				parent.Add(node);
				return parent;
			}
		}
	}
	private void RemoveNode(List<MarkupNode> nodes, MarkupNode node)
	{
		if (node != null)
		{
			nodes.Remove(node);
		}
	}
	private void RemoveLeaves(List<MarkupNode> nodes)
	{
		if (nodes != null)
		{
			foreach (MarkupNode node in nodes)
			{
				if (node.IsContainer() && node.GetChildren() != null)
				{
					RemoveLeaves(node.GetChildren());
				}
				else
				{
					RemoveNode(nodes, node);
				}
			}
		}
	}
	public void SetRootName(string value)
	{
		rootName = value.Trim();
	}
	public string GetRootName()
	{
		if (rootName != null)
		{
			return rootName;
		}
		else
		{
			return string.Empty;
		}
	}
	public string GetCharset()
	{
		return charset;
	}
	public void ParseHeader(string text)
	{
		if (text != null)
		{
			// The lowercased copy is used only to find the key. The charset is copied from the
			// original text, so it keeps its case.
			string lower = text.ToLower();
			string key = ResourceStrings.bet(120006633);
			int start = lower.IndexOf(key);
			if (start >= 0)
			{
				charset = string.Empty;
				// Skips the key and one more character after it. The charset then collects
				// characters up to the next double quote, or up to the end of the text.
				start += key.Length + 1;
				for (int i = start; i < text.Length && text[i] != '"'; i++)
				{
					charset += text[i].ToString();
				}
			}
			// The header is replaced on every non-null call, while charset changes only when the
			// key is found.
			header = text.Trim() + ResourceStrings.bet(120011438);
		}
	}
	/// <summary>
	/// Searches depth first and returns the child list of the first container named name. Once a
	/// search inside a container has given a non-null result, the later siblings are skipped. The
	/// result is null when nothing matches.
	/// </summary>
	public List<MarkupNode> FindChildrenByName(List<MarkupNode> nodes, string name)
	{
		List<MarkupNode> searched = nodes;
		if (nodes == null)
		{
			searched = rootNodes;
		}
		List<MarkupNode> result = null;
		foreach (MarkupNode node in searched)
		{
			if (result == null)
			{
				if (node.IsContainer() && node.GetChildren() != null && node.GetName() == name)
				{
					return node.GetChildren();
				}
				else
				{
					if (node.IsContainer() && node.GetChildren() != null)
					{
						result = FindChildrenByName(node.GetChildren(), name);
					}
				}
			}
		}
		return result;
	}
	/// <summary>
	/// Looks one level deep only, and only at leaves: IsContainer() false and no child list.
	/// </summary>
	public MarkupNode FindLeafByName(List<MarkupNode> nodes, string name)
	{
		foreach (MarkupNode node in nodes ?? rootNodes)
		{
			if (!node.IsContainer() && node.GetChildren() == null && node.GetName() == name)
			{
				return node;
			}
		}
		return null;
	}
	/// <summary>
	/// A name match is enough when the pattern has no value. Otherwise the values must be equal as
	/// strings. The first match wins, and the result is null if none matches.
	/// </summary>
	public MarkupNode FindMatchingNode(List<MarkupNode> nodes, MarkupNode pattern)
	{
		MarkupNode result = null;
		foreach (MarkupNode node in nodes)
		{
			if (node.GetName() == pattern.GetName())
			{
				if (pattern.GetValue() != null)
				{
					if (node.GetValue() != pattern.GetValue())
					{
						continue;
					}
					result = node;
					break;
				}
				else
				{
					result = node;
					break;
				}
			}
		}
		return result;
	}
	/// <summary>
	/// Does not recurse. Matches on GetAttributeValue() equality or on the name containing text as a
	/// substring.
	/// </summary>
	public MarkupNode FindNodeContaining(List<MarkupNode> nodes, string text)
	{
		foreach (MarkupNode node in nodes)
		{
			if (node.GetAttributeValue() == text || node.GetName().Contains(text))
			{
				return node;
			}
		}
		return null;
	}
	public string GetHeader()
	{
		return header;
	}
	/// <summary>
	/// The header as it is written: the charset read from the file gives way to the one the
	/// document writes, and a header without a charset is written as it is.
	/// </summary>
	private string HeaderToWrite()
	{
		// Replace changes every occurrence of the charset text in the header, not only the one
		// after the key.
		return GetCharset() == string.Empty ? header : header.Replace(GetCharset(), ResourceStrings.bet(120006430));
	}
	public List<MarkupNode> GetRootNodes()
	{
		return rootNodes;
	}
	public void SetUseUtf8(bool value)
	{
		useUtf8 = value;
	}
	/// <summary>
	/// Appends to text and does not replace it. Depth starts at 0, so top-level lines get no
	/// indent.
	/// </summary>
	public bool BuildText(ref string text)
	{
		int depth = 0;
		return BuildText(ref text, rootNodes, ref depth);
	}
	private bool BuildText(ref string text, List<MarkupNode> nodes, ref int depth)
	{
		string line, tag, indentFormat, padding, newLine;
		bool rootWritten = false;
		padding = string.Empty;
		newLine = ResourceStrings.bet(120011438);
		indentFormat = ResourceStrings.bet(120006553);
		string openFormat = ResourceStrings.bet(120010587);
		string openPrefixedFormat = ResourceStrings.bet(120006535);
		string closeFormat;
		string closePrefixedFormat;
		string leafFormat = ResourceStrings.bet(120006583);
		string leafPrefixedFormat = ResourceStrings.bet(120006486);
		string rootFormat = ResourceStrings.bet(120006521);
		closeFormat = ResourceStrings.bet(120010567);
		closePrefixedFormat = ResourceStrings.bet(120006505);
		string headerText;
		foreach (MarkupNode node in nodes)
		{
			if (node.IsContainer() && node.GetChildren() != null)
			{
				// The indent is two spaces per level, because PadLeft on an empty string gives
				// depth*2 spaces; depth 3, for example, gives 6 spaces, which go into
				// indentFormat.
				line = string.Format(indentFormat, depth == 0 ? string.Empty : padding.PadLeft(depth * 2, ' '));
				// Only the first top-level container gets the header and the root tag. rootWritten
				// is local to each call, but depth is 0 only in the outermost call.
				if (depth == 0 && rootName != null && !rootWritten)
				{
					if (header != null)
					{
						headerText = HeaderToWrite();
						text = text + headerText;
					}
					tag = string.Format(rootFormat, node.GetName(), rootName);
					rootWritten = true;
				}
				else
				{
					if (node.GetPrefix() != null)
					{
						tag = string.Format(openPrefixedFormat, node.GetPrefix(), node.GetName());
					}
					else
					{
						tag = string.Format(openFormat, node.GetName());
					}
				}
				line = line + tag + newLine;
				text = text + line;
				// depth is passed by reference, so the children are written one level deeper. It
				// is lowered again before the closing tag so that the closing tag lines up with
				// its opening tag.
				depth = depth + 1;
				BuildText(ref text, node.GetChildren(), ref depth);
				depth = depth - 1;
				line = string.Format(indentFormat, depth == 0 ? string.Empty : padding.PadLeft(depth * 2, ' '));
				if (node.GetPrefix() != null)
				{
					tag = string.Format(closePrefixedFormat, node.GetPrefix(), node.GetName());
				}
				else
				{
					tag = string.Format(closeFormat, node.GetName());
				}
				line = line + tag + newLine;
				text = text + line;
			}
			else
			{
				line = string.Format(indentFormat, depth == 0 ? string.Empty : padding.PadLeft(depth * 2, ' '));
				// There are three leaf shapes. With both an attribute name and value, one formatted
				// element is written. With the name alone, only the indent and newline are written.
				// Otherwise the output is open tag, escaped value, close tag.
				if (node.GetAttributeName() != null && node.GetAttributeValue() != null)
				{
					if (node.GetPrefix() != null)
					{
						tag = string.Format(leafPrefixedFormat, node.GetPrefix(), node.GetName(), node.GetAttributeName(), node.GetAttributeValue(), EscapeText(node.GetValue()), node.GetPrefix(), node.GetName());
					}
					else
					{
						tag = string.Format(leafFormat, node.GetName(), node.GetAttributeName(), node.GetAttributeValue(), EscapeText(node.GetValue()), node.GetName());
					}
				}
				else
				{
					if (node.GetAttributeName() != null && node.GetAttributeValue() == null)
					{
						tag = string.Empty;
					}
					else
					{
						if (node.GetPrefix() != null)
						{
							tag = string.Format(openPrefixedFormat, node.GetPrefix(), node.GetName());
						}
						else
						{
							tag = string.Format(openFormat, node.GetName());
						}
						line += tag;
						line += EscapeText(node.GetValue());
						if (node.GetPrefix() != null)
						{
							// The closing tag uses the name cut at the separator, while the
							// opening tag uses the full name.
							tag = string.Format(closePrefixedFormat, node.GetPrefix(), TrimAtSeparator(node.GetName()));
						}
						else
						{
							tag = string.Format(closeFormat, TrimAtSeparator(node.GetName()));
						}
					}
				}
				line = line + tag + newLine;
				text = text + line;
			}
		}
		return true;
	}
	/// <summary>
	/// Writes through WriteNodes, not BuildText. The utf8 argument, not the useUtf8 field, picks
	/// the encoding. An exception thrown before saved is set closes the file and leaves the result
	/// false.
	/// </summary>
	public bool SaveToFile(string path, bool utf8)
	{
		bool saved = false;
		LogFile file = new LogFile(path, 512);
		try
		{
			if (file.Open(System.IO.FileMode.Create))
			{
				if (utf8)
				{
					file.SetEncoding(System.Text.Encoding.UTF8);
				}
				else
				{
					file.SetEncoding(System.Text.Encoding.Default);
				}
				int depth = 0;
				// Encoding must be set before WriteNodes runs, since every line goes through
				// WriteText.
				saved = WriteNodes(file, rootNodes, ref depth);
				file.Close();
				saved = true;
			}
		}
		catch
		{
			file.Close();
		}
		return saved;
	}
	private bool WriteNodes(LogFile file, List<MarkupNode> nodes, ref int depth)
	{
		string line, tag;
		bool headerWritten = false;
		string indentFormat;
		string padding;
		padding = string.Empty;
		string newLine;
		newLine = ResourceStrings.bet(120011438);
		indentFormat = ResourceStrings.bet(120006553);
		string openFormat = ResourceStrings.bet(120010587);
		string openPrefixedFormat = ResourceStrings.bet(120006535);
		string closeFormat, closePrefixedFormat, headerText, fallbackHeaderText;
		string leafFormat = ResourceStrings.bet(120006583);
		string leafPrefixedFormat = ResourceStrings.bet(120006486);
		string rootFormat = ResourceStrings.bet(120006521);
		closeFormat = ResourceStrings.bet(120010567);
		closePrefixedFormat = ResourceStrings.bet(120006505);
		foreach (MarkupNode node in nodes)
		{
			if (node.IsContainer() && node.GetChildren() != null)
			{
				line = string.Format(indentFormat, depth == 0 ? string.Empty : padding.PadLeft(depth * 2, ' '));
				if (depth == 0 && rootName != null && !headerWritten)
				{
					if (header != null)
					{
						headerText = HeaderToWrite();
						file.WriteText(headerText, 0, headerText.Length);
					}
					tag = string.Format(rootFormat, node.GetName(), rootName);
					headerWritten = true;
				}
				else
				{
					// Unlike BuildText, this writes the header once even without a root name,
					// before the first top-level container, which then gets a plain open tag.
					if (depth == 0 && rootName == null && !headerWritten && header != null)
					{
						fallbackHeaderText = HeaderToWrite();
						file.WriteText(fallbackHeaderText, 0, fallbackHeaderText.Length);
						headerWritten = true;
					}
					if (node.GetPrefix() != null)
					{
						tag = string.Format(openPrefixedFormat, node.GetPrefix(), node.GetName());
					}
					else
					{
						tag = string.Format(openFormat, node.GetName());
					}
				}
				line = line + tag + newLine;
				file.WriteText(line, 0, line.Length);
				depth = depth + 1;
				// The child call gets its own headerWritten. Its depth is above 0, so it never
				// writes the header.
				WriteNodes(file, node.GetChildren(), ref depth);
				depth = depth - 1;
				line = string.Format(indentFormat, depth == 0 ? string.Empty : padding.PadLeft(depth * 2, ' '));
				if (node.GetPrefix() != null)
				{
					tag = string.Format(closePrefixedFormat, node.GetPrefix(), node.GetName());
				}
				else
				{
					tag = string.Format(closeFormat, node.GetName());
				}
				line = line + tag + newLine;
				file.WriteText(line, 0, line.Length);
			}
			else
			{
				line = string.Format(indentFormat, depth == 0 ? string.Empty : padding.PadLeft(depth * 2, ' '));
				if (node.GetAttributeName() != null && node.GetAttributeValue() != null)
				{
					if (node.GetPrefix() != null)
					{
						tag = string.Format(leafPrefixedFormat, node.GetPrefix(), node.GetName(), node.GetAttributeName(), node.GetAttributeValue(), EscapeText(node.GetValue()), node.GetPrefix(), node.GetName());
					}
					else
					{
						tag = string.Format(leafFormat, node.GetName(), node.GetAttributeName(), node.GetAttributeValue(), EscapeText(node.GetValue()), node.GetName());
					}
				}
				else
				{
					if (node.GetAttributeName() != null && node.GetAttributeValue() == null)
					{
						tag = string.Empty;
					}
					else
					{
						if (node.GetPrefix() != null)
						{
							tag = string.Format(openPrefixedFormat, node.GetPrefix(), node.GetName());
						}
						else
						{
							tag = string.Format(openFormat, node.GetName());
						}
						line += tag;
						line += EscapeText(node.GetValue());
						if (node.GetPrefix() != null)
						{
							tag = string.Format(closePrefixedFormat, node.GetPrefix(), TrimAtSeparator(node.GetName()));
						}
						else
						{
							tag = string.Format(closeFormat, TrimAtSeparator(node.GetName()));
						}
					}
				}
				line = line + tag + newLine;
				file.WriteText(line, 0, line.Length);
			}
		}
		return true;
	}
	public string GetFilePath()
	{
		return filePath;
	}
	public bool LoadFromFile(string path)
	{
		LogFile file = new LogFile(path, 512);
		if (file.Open(System.IO.FileMode.Open))
		{
			// filePath changes only when the file opens. The tree goes into rootNodes through
			// AddNode, and ParseMarkup's return value is not used.
			filePath = path;
			byte[] data = file.ReadAllBytes();
			ParseMarkup(data, 16);
		}
		file.Close();
		return true;
	}
	public List<MarkupNode> ParseMarkup(byte[] data, int level)
	{
		int i;
		string text;
		int pos = 0;
		byte[] buffer;
		int length, end;
		string closingTag = string.Empty;
		int count;
		bool skipWhitespace;
		List<MarkupNode> result = null;
		try
		{
			buffer = new byte[data.Length + 1];
			skipWhitespace = false;
			count = data.Length;
			i = 0;
			length = 0;
			// The first pass copies data into buffer, drops comments, and after any '>' followed
			// by CR, LF or tab drops CR, LF, space and tab until the next '<'. Spaces inside such
			// text are dropped too: ">\n  a b<" becomes ">ab<".
			for (; i < count; i++)
			{
				if (i + 1 < count && data[i] == '>' && data[i + 1] == '\r' || i + 1 < count && data[i] == '>' && data[i + 1] == '\n' || i + 1 < count && data[i] == '>' && data[i + 1] == '\t')
				{
					// i now points at the whitespace character, which the skip check below then
					// drops.
					buffer[length++] = data[i++];
					skipWhitespace = true;
				}
				else
				{
					if (i + 3 < count && data[i] == '<' && data[i + 1] == '!' && data[i + 2] == '-' && data[i + 3] == '-')
					{
						end = i + 3;
						while (end < count - 2)
						{
							if (data[end] == '-' && data[end + 1] == '-' && data[end + 2] == '>')
							{
								break;
							}
							end++;
						}
						// Moves i onto the '>' of "-->", or past the end when the comment is not
						// closed, and i++ steps past it.
						i = end + 2;
						continue;
					}
					else
					{
						if (data[i] == '<')
						{
							skipWhitespace = false;
						}
					}
				}
				if (skipWhitespace)
				{
					if (data[i] != '\r' && data[i] != '\n' && data[i] != ' ' && data[i] != '\t')
					{
						buffer[length++] = data[i];
					}
				}
				else
				{
					buffer[length++] = data[i];
				}
			}
			// buffer is one byte longer than data, so the terminating zero always fits. length
			// leaves it out of the decoded text.
			buffer[length] = 0;
			string openingTag;
			string content;
			int nodeCount = 0;
			i = 0;
			// Looks for "utf-8", with "utf" in any case and "-8" exactly. The bound Length-5 keeps
			// buffer[i + 4] in range. This loop only ever sets useUtf8, never clears it.
			for (; i < buffer.Length - 5; i++)
			{
				if (buffer[i] == 'u' || buffer[i] == 'U')
				{
					if (buffer[i + 1] == 't' || buffer[i + 1] == 'T')
					{
						if (buffer[i + 2] == 'f' || buffer[i + 2] == 'F')
						{
							if (buffer[i + 3] == '-' && buffer[i + 4] == '8')
							{
								useUtf8 = true;
								break;
							}
						}
					}
				}
			}
			text = useUtf8 ? System.Text.Encoding.UTF8.GetString(buffer, 0, length) : System.Text.Encoding.Default.GetString(buffer, 0, length);
			if (text.Length > 0)
			{
				// Parsing goes on only when the text ends with '>'. pos > 0 also means the text
				// has at least two characters, so Substring(0, 2) below is in range.
				pos = text[text.Length - 1] == '>' ? text.Length - 1 : -1;
				if (pos > 0)
				{
					level = level + 1;
					// Only text whose first two characters match one of the two header openings is
					// parsed. The header runs up to the first '<' and is removed before the
					// element search.
					if (text.Substring(0, 2) == ResourceStrings.bet(120006410) || text.Substring(0, 2) == ResourceStrings.bet(120006451))
					{
						pos = 1;
						for (; pos < text.Length && text[pos] != '<'; pos++)
						{
						}
						ParseHeader(text.Substring(0, pos));
						text = text.Remove(0, pos);
						if (text != string.Empty)
						{
							pos = 0;
							for (; pos < text.Length && text[pos] != '>'; pos++)
							{
							}
							if (pos > 0 && pos < text.Length)
							{
								openingTag = text.Substring(0, pos + 1);
								closingTag = string.Empty;
								i = 0;
								// Builds the first element's closing tag from its name: each '<'
								// is followed by a fixed string, and copying stops at a space, at
								// '>' or after 128 characters.
								for (; i < 128 && (text[i] != ' ' && (text[i] != '>' && i < text.Length)); i++)
								{
									if (text[i] == '<')
									{
										closingTag += text[i].ToString() + ResourceStrings.bet(120008737);
									}
									else
									{
										closingTag += text[i].ToString();
									}
								}
								closingTag += ResourceStrings.bet(120006456);
								pos = text.IndexOf(closingTag);
								if (pos >= 0)
								{
									// Everything from the start through the first occurrence of
									// that closing tag goes to ParseElements, with a null parent,
									// so its nodes land at the top level.
									content = text.Substring(0, pos + closingTag.Length);
									ParseElements(null, ref nodeCount, content, openingTag, level);
								}
							}
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Any exception is logged with its message, and parsing stops at that point.
			LogFile.AppendLogEntry(ResourceStrings.bet(120006432) + ex.Message);
		}
		return result;
	}
	private List<MarkupNode> ParseElements(List<MarkupNode> parent, ref int counter, string text, string value, int level)
	{
		// counter goes up on entry and down on exit, so it tracks the current recursion depth.
		counter = counter + 1;
		string closeTag;
		int pos;
		string rest;
		int k;
		string inner, openTag;
		List<MarkupNode> result = new List<MarkupNode>();
		closeTag = string.Empty;
		openTag = string.Empty;
		int offset = 0;
		rest = text;
		// ReadTag gives the next open tag and its close tag, and the text between them is the
		// element's inner text.
		ReadTag(rest, ref openTag, ref closeTag);
		pos = rest.IndexOf(closeTag);
		if (pos < 0)
		{
			// When the close tag is missing, a fixed close tag from the resources is searched for
			// instead, and offset stays 0, so inner starts at the beginning of rest.
			closeTag = ResourceStrings.bet(120006861);
			pos = rest.IndexOf(closeTag);
		}
		else
		{
			offset += openTag.Length;
		}
		if (pos >= 0)
		{
			if (closeTag == ResourceStrings.bet(120006861))
			{
				inner = rest.Substring(offset, pos + closeTag.Length);
			}
			else
			{
				inner = rest.Substring(offset, pos - offset);
			}
			int nesting;
			int first = 0;
			while (inner.Length > 0)
			{
				// Inner text that starts with '<' makes a container. AddNode returns its new child
				// list, which becomes the parent for parsing the inner text again.
				if (inner[first] == '<' && closeTag != ResourceStrings.bet(120006861))
				{
					result = AddNode(parent, new MarkupNode(openTag.Trim(), null));
					if (result != null)
					{
						ParseElements(result, ref counter, inner, value, level);
					}
				}
				else
				{
					if (inner[first] == '<' && closeTag == ResourceStrings.bet(120006861))
					{
						result = AddNode(parent, new MarkupNode(openTag.Trim(), null));
					}
					else
					{
						// Otherwise the text before the next '<' is unescaped and becomes the
						// value of a leaf. AddNode then returns the list the leaf went into, which
						// is non-null.
						value = string.Empty;
						k = 0;
						for (; k < inner.Length && inner[k] != '<'; k++)
						{
							value += inner[k].ToString();
						}
						result = AddNode(parent, new MarkupNode(openTag, UnescapeText(value), null));
					}
				}
				if (result != null)
				{
					// Cuts rest just past the first occurrence of the current close tag and reads
					// the next sibling's tags from what is left.
					pos = rest.IndexOf(closeTag) + closeTag.Length;
					rest = rest.Substring(pos);
					ReadTag(rest, ref openTag, ref closeTag);
					if (closeTag.Length > 0)
					{
						pos = rest.IndexOf(closeTag);
					}
					else
					{
						pos = -1;
					}
					if (pos == -1)
					{
						if (closeTag.Length > 0)
						{
							closeTag = ResourceStrings.bet(120006861);
							pos = rest.IndexOf(closeTag);
						}
					}
					else
					{
						// Walks rest and counts nesting: text that matches the open tag's first
						// closeTag.Length-1 characters adds one, and the close tag takes one away.
						// The walk stops where the count returns to 0.
						nesting = 0;
						k = 0;
						for (; k < rest.Length && (openTag.Length >= 0 && closeTag.Length >= 0); k++)
						{
							if (rest.Substring(k, closeTag.Length - 1) == openTag.Substring(0, closeTag.Length - 1))
							{
								nesting++;
							}
							if (rest.Substring(k, closeTag.Length) == closeTag)
							{
								nesting--;
							}
							if (nesting == 0)
							{
								break;
							}
						}
						if (k < rest.Length)
						{
							pos = k;
						}
						else
						{
							pos = -1;
						}
					}
					if (pos >= 0)
					{
						if (openTag == ResourceStrings.bet(120006861))
						{
							inner = rest.Substring(0, pos - closeTag.Length >= 0 ? pos - closeTag.Length : 0);
						}
						else
						{
							inner = rest.Substring(openTag.Length, pos - closeTag.Length >= 0 ? pos - openTag.Length : 0);
						}
					}
					else
					{
						// With no close tag found, inner becomes empty and the loop ends.
						inner = string.Empty;
					}
				}
			}
		}
		counter = counter - 1;
		return result;
	}
	/// <summary>
	/// Reads up to the first '&gt;'. openTag gets every character read, plus a closing string if
	/// anything was read. closeTag gets only the name, with a fixed string after each '&lt;' and a
	/// closing string where the name ends at a space, a tab or '&gt;'. It gets no closing string
	/// when no '&lt;' was seen. Text after the first space or tab counts as attributes and stays
	/// out of closeTag. An empty text leaves both empty.
	/// </summary>
	private void ReadTag(string text, ref string openTag, ref string closeTag)
	{
		int i, brackets;
		bool inAttributes = false;
		openTag = string.Empty;
		closeTag = string.Empty;
		i = 0;
		brackets = 0;
		for (; i < text.Length && text[i] != '>'; i++)
		{
			if (text[i] == '<')
			{
				closeTag += text[i].ToString() + ResourceStrings.bet(120008737);
				brackets++;
			}
			else
			{
				if (text[i] == ' ' || text[i] == '\t')
				{
					if (!inAttributes)
					{
						inAttributes = true;
						if (brackets != 0)
						{
							closeTag = closeTag + ResourceStrings.bet(120006456);
						}
					}
				}
				else
				{
					if (!inAttributes)
					{
						closeTag += text[i].ToString();
					}
				}
			}
			openTag += text[i].ToString();
		}
		if (i != 0)
		{
			openTag = openTag + ResourceStrings.bet(120006456);
		}
		if (!inAttributes && brackets != 0)
		{
			closeTag = closeTag + ResourceStrings.bet(120006456);
		}
	}
	/// <summary>
	/// Removes every '&lt;' and '&gt;'. If the separator string is present, the trimmed part from
	/// the separator on, separator included, becomes the document's root name, and the trimmed part
	/// before it becomes the node's name.
	/// </summary>
	private void ExtractRootAttributes(MarkupNode node)
	{
		string name = node.GetName();
		string stripped = string.Empty;
		int i;
		for (i = 0; i < name.Length; i++)
		{
			if (name[i] != '<' && name[i] != '>')
			{
				stripped += name[i].ToString();
			}
		}
		int pos = stripped.IndexOf(ResourceStrings.bet(120006906));
		if (pos >= 0)
		{
			name = stripped.Substring(pos).Trim();
			SetRootName(name);
			node.SetName(stripped.Substring(0, pos).Trim());
		}
		else
		{
			node.SetName(stripped);
		}
	}
	/// <summary>
	/// Returns the part of name before the first separator, which is empty if the separator comes
	/// first, or name unchanged when there is no separator. trimmedName only keeps the last result.
	/// </summary>
	private string TrimAtSeparator(string name)
	{
		int pos = name.IndexOf(ResourceStrings.bet(120010296));
		if (pos >= 0)
		{
			trimmedName = name.Substring(0, pos);
		}
		else
		{
			trimmedName = string.Empty;
		}
		if (pos < 0)
		{
			return name;
		}
		else
		{
			return trimmedName;
		}
	}
	private string EscapeText(string text)
	{
		string result = string.Empty;
		int i, j;
		bool replaced;
		char[] specialChars = new char[] { '&', '<', '>', '\'', '\\', '"', '\r', '\n', '\t' };
		string[] replacements = new string[] { ResourceStrings.bet(120006887), ResourceStrings.bet(120006803), ResourceStrings.bet(120006814), ResourceStrings.bet(120006789), ResourceStrings.bet(120006838), ResourceStrings.bet(120006819), ResourceStrings.bet(120010296), ResourceStrings.bet(120010296), ResourceStrings.bet(120006827) };
		// Each listed character becomes the replacement at the same index, and any other character
		// is copied as it is. CR and LF share one replacement, so both are written as the same
		// text.
		for (i = 0; i < text.Length; i++)
		{
			replaced = false;
			for (j = 0; j < specialChars.Length && !replaced; j++)
			{
				if (text[i] == specialChars[j])
				{
					result += replacements[j];
					replaced = true;
				}
			}
			if (!replaced)
			{
				result += text[i].ToString();
			}
		}
		return result;
	}
	/// <summary>
	/// Replacements run in array order over the whole string. The ampersand comes last, so the
	/// text that it produces is not decoded again.
	/// </summary>
	private string UnescapeText(string text)
	{
		string[] plain = new string[] { ResourceStrings.bet(120006743), ResourceStrings.bet(120006456), ResourceStrings.bet(120001702), ResourceStrings.bet(120010530), ResourceStrings.bet(120002885) };
		string[] escaped = new string[] { ResourceStrings.bet(120006803), ResourceStrings.bet(120006814), ResourceStrings.bet(120006789), ResourceStrings.bet(120006838), ResourceStrings.bet(120006887) };
		// The five escapes here are the ones EscapeText writes for '<', '>', '\'', '\\' and '&'.
		// The replacements it writes for '"', CR, LF and tab pass through unchanged.
		for (int i = 0; i < escaped.Length; i++)
		{
			if (text.IndexOf(escaped[i]) >= 0)
			{
				text = text.Replace(escaped[i], plain[i]);
			}
		}
		return text;
	}
}
