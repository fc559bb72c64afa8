using System.Drawing;
using Xunit;

public class StartupTests
{
    [Fact]
    public void FittedBitmapKeepsTheAspectRatioAndIsACopy()
    {
        using (Bitmap wide = new Bitmap(200, 100))
        using (Bitmap small = new Bitmap(20, 10))
        {
            using (Bitmap fitted = TrayIconManager.FitBitmap(wide, 50))
                Assert.Equal(new Size(50, 25), fitted.Size);
            using (Bitmap copy = TrayIconManager.FitBitmap(small, 50))
            {
                Assert.NotSame(small, copy);
                Assert.Equal(small.Size, copy.Size);
            }
            Assert.Null(TrayIconManager.FitBitmap(wide, 0));
        }
    }

    [Fact]
    public void RunValueQuotesTheProgramPath()
    {
        Assert.Equal("\"C:\\Program Files\\PureOff\\PureOff.exe\" --startup", AutoStartManager.BuildRunCommand(@"C:\Program Files\PureOff\PureOff.exe"));
    }
}
