/*
 * Builds MarkupDocument trees by hand and from files, then checks the look-ups, the header parsing
 * and the text written back. AddNode returns a child list, and that list is the handle for adding
 * deeper nodes and for the Find methods; null stands for the top level. The indent, tag and
 * line-break texts come from the resource string store, which answers each id with its digits, so
 * the expected output is assembled from those digit strings.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

/// <summary>
/// The document's formats and keys are hidden strings; the stand-in store answers each with its
/// number, so the expected text here is made of those numbers.
/// </summary>
public class MarkupDocumentTests
{
    /// <summary>
    /// Pieces of the expected text, named by where they appear in each written line.
    /// </summary>
    private const string Indent = "120006553", Open = "120010587", Close = "120010567", NewLine = "120011438";

    /// <summary>
    /// root { header { version = "1.0" }, items { item = "a&b" } }
    /// </summary>
    private static MarkupDocument Sample(out List<MarkupNode> items)
    {
        var document = new MarkupDocument();
        // A null parent puts the node at the top level; the returned list is the new node's own
        // children.
        List<MarkupNode> root = document.AddNode(null, new MarkupNode("root", null));
        List<MarkupNode> header = document.AddNode(root, new MarkupNode("header", null));
        // Adding a leaf returns the parent list that was passed in, not a new one.
        Assert.Same(header, document.AddNode(header, new MarkupNode("version", "1.0", null)));
        items = document.AddNode(root, new MarkupNode("items", null));
        document.AddNode(items, new MarkupNode("item", "a&b", null));
        return document;
    }

    [Fact]
    public void AddsAndFindsNodes()
    {
        MarkupDocument document = Sample(out List<MarkupNode> items);
        // From null, FindChildrenByName reaches items below root but gives null for the leaf item.
        Assert.Same(items, document.FindChildrenByName(null, "items"));
        Assert.Null(document.FindChildrenByName(null, "item"));
        List<MarkupNode> header = document.FindChildrenByName(null, "header");
        Assert.Equal("1.0", document.FindLeafByName(header, "version").GetValue());
        Assert.Null(document.FindLeafByName(null, "version"));
        // A pattern with no value matches item by name; a pattern with value "other" does not
        // match "a&b".
        Assert.Equal("a&b", document.FindMatchingNode(items, new MarkupNode("item", null)).GetValue());
        Assert.Null(document.FindMatchingNode(items, new MarkupNode("item", "other", null)));
        // FindNodeContaining matches part of a name: "te" is found inside "item".
        Assert.Equal("item", document.FindNodeContaining(items, "te").GetName());
        Assert.Null(document.FindNodeContaining(items, "x"));
        Assert.Single(document.GetRootNodes());
    }

    [Fact]
    public void TakesTheRootNameOutOfRawTagText()
    {
        var document = new MarkupDocument();
        // Raw tag text is split at the first space: the tag name becomes the node name, and the
        // rest without the closing > becomes the root name.
        document.AddNode(null, new MarkupNode("<root 120006906=\"urn:x\">", null));
        Assert.Equal("root", document.GetRootNodes()[0].GetName());
        Assert.Equal("120006906=\"urn:x\"", document.GetRootName());
    }

    [Fact]
    public void ReadsCharsetAndHeader()
    {
        var document = new MarkupDocument();
        // Outer spaces are trimmed, the charset is read from between the quotes, and the header is
        // kept with a line break appended.
        document.ParseHeader(" <?head 120006633\"UTF-8\"?> ");
        Assert.Equal("UTF-8", document.GetCharset());
        Assert.Equal("<?head 120006633\"UTF-8\"?>" + NewLine, document.GetHeader());
        // A header without a charset leaves the earlier charset in place.
        document.ParseHeader("<?head?>");
        Assert.Equal("UTF-8", document.GetCharset());
    }

    [Fact]
    public void WritesTheTreeIndentedWithEscapedValues()
    {
        MarkupDocument document = Sample(out _);
        string text = "before:";
        // BuildText appends to the string passed by ref rather than replacing it.
        Assert.True(document.BuildText(ref text));
        string Line(string content) => Indent + content + NewLine;
        // Every line starts with the same indent text; a leaf puts open tag, value and close tag
        // on one line, a branch gets its open and close on separate lines, and the & in a&b is
        // written as 120006887.
        string expected = "before:" + Line(Open) + Line(Open) + Line(Open + "1.0" + Close) + Line(Close) + Line(Open) + Line(Open + "a120006887b" + Close) + Line(Close) + Line(Close);
        Assert.Equal(expected, text);

        string file = Path.GetTempFileName();
        Assert.True(document.SaveToFile(file, true));
        // The file holds the same text without the prefix, read back as UTF-8.
        Assert.Equal(expected.Substring("before:".Length), File.ReadAllText(file, Encoding.UTF8));
        // A path below a file can not be created, so saving returns false.
        Assert.False(document.SaveToFile(Path.Combine(file, "missing", "x"), true));
    }

    [Fact]
    public void WritesAHeaderThatHasNoCharset()
    {
        MarkupDocument document = Sample(out List<MarkupNode> items);
        document.AddNode(items, new MarkupNode("note", "cc", null));
        document.ParseHeader("<?head?>");
        string file = Path.GetTempFileName();
        Assert.True(document.SaveToFile(file, true));
        string written = File.ReadAllText(file, Encoding.UTF8);
        // A header without a charset is still written before the tree.
        Assert.StartsWith("<?head?>" + NewLine + Indent + Open + NewLine, written);
        Assert.Contains(Open + "cc" + Close, written);
        document.SetRootName("r");
        string text = string.Empty;
        Assert.True(document.BuildText(ref text));
        // SetRootName leaves the header at the start of BuildText's output.
        Assert.StartsWith("<?head?>" + NewLine, text);
    }

    [Fact]
    public void LoadsAFile()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<root>\r\n  <!-- note -->\r\n  <item>a</item>\r\n</root>\r\n");
        var document = new MarkupDocument();
        // A missing file still returns true and leaves the file path empty.
        Assert.True(document.LoadFromFile(Path.Combine(file, "missing")));
        Assert.Equal(string.Empty, document.GetFilePath());
        Assert.True(document.LoadFromFile(file));
        Assert.Equal(file, document.GetFilePath());
        // The two header prefixes are hidden strings, so with the stand-in no element is taken.
        Assert.Empty(document.GetRootNodes());
        // A comment that closes at the very end is dropped without a parse error in the log.
        File.Delete("120011399");
        File.WriteAllText(file, "<root>a</root>\r\n<!-- end -->");
        Assert.True(document.LoadFromFile(file));
        // The program log file was deleted before the load, so its absence shows nothing was
        // logged.
        Assert.False(File.Exists("120011399"));
    }
}
