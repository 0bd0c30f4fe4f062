using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace CadBlockCloud.Tests;

public class InsertCommandTests
{
    [Fact]
    public void InsertWithNothingPendingSaysSo()
    {
        Cad.Open(new Database(true, false));

        Assert.Contains("没有待插入的图块", Cad.Execute("CadBlockInsert"));
    }
}
