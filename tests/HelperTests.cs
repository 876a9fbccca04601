/*
 * Checks framework_library's extension helpers on strings, DataTables, Web Forms controls and
 * reflected properties. Each test calls one helper on hand-built inputs, with no database or
 * fixture.
 */
using System.Data;
using System.Linq;
using System.Web.UI.WebControls;
using framework_library;
using Xunit;

public class HelperTests
{
    [Fact]
    public void ToIntFallsBackToDefault()
    {
        Assert.Equal(42, "42".ToInt());
        // Unparseable text gives the default of -1. "99999999999" is beyond Int32, so the supplied
        // 7 is returned instead.
        Assert.Equal(-1, "abc".ToInt());
        Assert.Equal(7, "99999999999".ToInt(7));
    }

    [Fact]
    public void TableIsValidOnlyWithRows()
    {
        // A null table and a table with columns but no rows are both invalid.
        Assert.False(((DataTable)null).TableIsValid());
        var table = new DataTable();
        table.Columns.Add("a");
        Assert.False(table.TableIsValid());
        table.Rows.Add("x");
        Assert.True(table.TableIsValid());
    }

    [Fact]
    public void GetAllControlsWalksInPreOrder()
    {
        var root = new Panel();
        var first = new Panel { ID = "first" };
        first.Controls.Add(new Label { ID = "firstChild" });
        root.Controls.Add(first);
        root.Controls.Add(new Label { ID = "second" });

        // The walk is depth-first pre-order: a parent comes before its children, and the children
        // come before the parent's next sibling.
        Assert.Equal(new[] { "first", "firstChild", "second" }, root.GetAllControls().Select(c => c.ID));
    }

    [Fact]
    public void ToDynamicParamListReadsEachProperty()
    {
        var sms = new oSMS { Number = "0821234567", Body = "hello" };
        var list = typeof(oSMS).GetProperties().ToList().ToDynamicParamList(sms);

        Assert.Equal(new[] { "Number", "Body" }, list.Select(p => p.paramDisplayName));
        Assert.Equal(new object[] { "0821234567", "hello" }, list.Select(p => p.paramObject));
    }

    [Fact]
    public void CssClassesAreAddedAndRemoved()
    {
        // The double space collapses: "a  b" plus "c" gives "a b c", and removing b leaves "a c".
        var label = new Label { CssClass = "a  b" };
        label.AddCssClass("c");
        Assert.Equal("a b c", label.CssClass);
        label.RemoveCssClass("b");
        Assert.Equal("a c", label.CssClass);
    }
}
