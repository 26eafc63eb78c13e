/*
 * Checks four program helpers: the schema tree built from a database list, the shared log file,
 * file writing through LogFile, and value equality of LayoutStyle. The assembly attribute runs all
 * test classes one after another.
 */
using System.Collections.ObjectModel;
using System.IO;
using Xunit;

// The tests share the program's log file and the test databases.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests
{
    [Fact]
    public void BuildsTheSchemaTreeOfADatabaseList()
    {
        // Each DatabaseEntry becomes a node whose four children hold its values in constructor
        // order.
        MarkupDocument tree = DatabaseUpgrader.BuildSchemaTree(new ObservableCollection<DatabaseEntry> { new DatabaseEntry("Main", "shop", "db1", "admin"), new DatabaseEntry("Old", "shop2", "db2", "guest") });
        Assert.Equal("119997288", tree.GetRootName());
        // Both children of the root are the two entries.
        var root = Assert.Single(tree.GetRootNodes()).GetChildren();
        Assert.Equal(2, root.Count);
        var entries = tree.FindChildrenByName(root, "120004196");
        Assert.Equal(2, entries.Count);
        Assert.Equal(new[] { "Old", "shop2", "db2", "guest" }, entries[1].GetChildren().ConvertAll(n => n.GetValue()));
    }

    [Fact]
    public void AppendsToTheProgramLog()
    {
        // Deleting first leaves only these two entries, split on the line-break text.
        File.Delete("120011399");
        LogFile.AppendLogEntry("first");
        LogFile.AppendLogEntry("second");
        string[] lines = File.ReadAllText("120011399").Split(new[] { "120011438" }, System.StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        Assert.EndsWith("second", lines[1]);
    }

    [Fact]
    public void WritesAppendsAndReadsBackAFile()
    {
        var file = new LogFile(Path.GetTempFileName());
        Assert.True(file.Open(FileMode.Create));
        // Writes 2 characters from offset 1, so "ab" of "xab".
        Assert.True(file.WriteText("xab", 1, 2));
        file.AppendText("cd");
        Assert.Equal("abcd", System.Text.Encoding.UTF8.GetString(file.ReadAllBytes()));
        file.Close();
    }

    [Fact]
    public void ComparesLayoutStylesByValue()
    {
        var style = new LayoutStyle();
        Assert.True(style.Equals(new LayoutStyle()));
        Assert.Equal(new LayoutStyle().GetHashCode(), style.GetHashCode());
        style.SetMargin(5);
        // A changed margin makes two styles unequal, and AreEqual counts two nulls as equal.
        Assert.False(LayoutStyle.AreEqual(style, new LayoutStyle()));
        Assert.True(LayoutStyle.AreEqual(null, null));
        Assert.False(style.Equals(null));
    }
}
