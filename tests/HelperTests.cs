/*
 * Tests small static helpers of CommonFunctions: waiting on a task while the UI message loop keeps
 * running, taking the root of a URL and collapsing doubled slashes, finding a file name among XML
 * elements, null checks, and joining nested exception messages.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Braravik.Connector.SharePoint.Properties;
using Xunit;

namespace Braravik.Connector.SharePoint.Tests
{
    public class HelperTests
    {
        [Fact]
        public void WaitForTaskResponsively_TellsWhetherTheTaskEndedInTime_KeepingTheUiResponsive()
        {
            var handled = false;
            using (var control = new Control())
            {
                // The control must have a handle before BeginInvoke can post to it. The posted
                // action runs only if the wait pumps messages, so handled being true shows the UI
                // stayed responsive.
                control.CreateControl();
                control.BeginInvoke(new Action(() => handled = true));
                Assert.True(CommonFunctions.WaitForTaskResponsively(Task.Delay(300), 10000));
            }
            Assert.True(handled);
            Assert.False(CommonFunctions.WaitForTaskResponsively(Task.Delay(10000), 100));
        }

        [Fact]
        public void UrlHelpers()
        {
            // The root keeps the scheme and host, adds the default port 443, and drops the path
            // and query.
            Assert.Equal("https://sp.test:443", CommonFunctions.GetUrlRoot("https://sp.test/sites/a?b=c"));
            Assert.Equal(Resources.URL_EMPTY, Assert.Throws<ArgumentException>(() => CommonFunctions.GetUrlRoot("")).Message);
            // Leading and doubled forward slashes, and doubled backslashes, each collapse to one.
            Assert.Equal(@"/sites/a/b\c", CommonFunctions.ReplaceDoubleSlash(@"//sites/a//b\\c"));
            Assert.Equal(@"https://sp.test/sites/a\b", CommonFunctions.ReplaceDoubleSlashUrl(@"https://sp.test//sites//a\\b"));
        }

        [Fact]
        public void SmallHelpers()
        {
            var files = new[] { new XElement("File"), new XElement("File", new XElement("FileName", "a.pdf")) };
            Assert.True(CommonFunctions.FileExists("a.pdf", files));
            Assert.False(CommonFunctions.FileExists("b.pdf", files));

            CommonFunctions.ValidateNullArgument("set", "value");
            Assert.Equal("value", Assert.Throws<ArgumentNullException>(() => CommonFunctions.ValidateNullArgument(null, "value")).ParamName);

            var exception = new Exception("Upload failed.", new Exception("Folder missing.", new Exception("Timeout")));
            Assert.Equal("Upload failed. Folder missing. Timeout", CommonFunctions.GetRecursiveInternalExceptionMessage(exception));
        }
    }
}
