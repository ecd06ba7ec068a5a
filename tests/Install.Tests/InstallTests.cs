using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;

using Ixlelin.Framework;
using Xunit;

namespace Ixlelin.Framework.Tests
{
    // Each test runs the wizard as install/Default.aspx joins it, on its own copy of web/.
    public class InstallTests : IDisposable
    {
        private String _Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
        private HttpContext _Context;

        public InstallTests()
        {
            Copy(Path.Combine(Source(), "..", "..", "web", "system"), _Root + "system");
            Copy(Path.Combine(Source(), "..", "..", "web", "install"), _Root + "install");
            Directory.CreateDirectory(_Root + "cfg");
        }

        public void Dispose()
        {
            Directory.Delete(_Root, true);
        }

        private static String Source([CallerFilePath] String file = "")
        {
            return Path.GetDirectoryName(file);
        }

        private static void Copy(String from, String to)
        {
            Directory.CreateDirectory(to);

            foreach (String _File in Directory.GetFiles(from))
            {
                File.Copy(_File, Path.Combine(to, Path.GetFileName(_File)));
            }

            foreach (String _Directory in Directory.GetDirectories(from))
            {
                Copy(_Directory, Path.Combine(to, Path.GetFileName(_Directory)));
            }
        }

        private String Request(String query)
        {
            _Context = new HttpContext(new SimpleWorkerRequest("/", _Root, "install/Default.aspx", query, new StringWriter()));
            HttpContext.Current = _Context;

            Install _Install = new Install();
            _Install.OnInit(_Context);

            StringWriter _Writer = new StringWriter();
            _Install.Render(new HtmlTextWriter(_Writer));
            return _Writer.ToString();
        }

        [Fact]
        public void FirstRequestRendersDiagnostics()
        {
            String _Page = Request("");

            Assert.Contains("value=\"diagnostics\"", _Page);
            Assert.Contains("<td>Setting file writeable</td><td>cfg\\setting.config</td><td>Yes</td>", _Page);
            Assert.Contains("<td>Temporary directory writeable</td><td>temp</td><td>Yes</td>", _Page);
            Assert.Contains("<td>Schema script</td><td>install\\sql\\fms_ixlelin.sql</td><td>Yes</td>", _Page);
            Assert.Contains("<td>Database exists</td><td></td><td>No</td>", _Page);
            Assert.DoesNotContain("#", _Page);
        }

        [Fact]
        public void NextKeepsLanguageAndPrevStepsBack()
        {
            File.WriteAllText(_Root + "system/lang/tst.lang", "{ \"DatabaseSetting\": \"Test Settings\", \"Diagnostics\": \"Test Diagnostics\" }");

            String _Page = Request("lnk_Wizard_Step=diagnostics&lnk_LOGON_LANG=tst&lnk_Next_Step=Next");
            Assert.Contains("value=\"databasesetting\"", _Page);
            Assert.Contains("<h2>Test Settings</h2>", _Page);

            _Page = Request("lnk_Wizard_Step=databasesetting&lnk_Prev_Step=Previous");
            Assert.Contains("value=\"diagnostics\"", _Page);
            Assert.Contains("<h2>Test Diagnostics</h2>", _Page);
        }

        [Fact]
        public void DatabaseSettingWantsTheSameAdminPasswordTwice()
        {
            String _Page = Request("lnk_Wizard_Step=databasesetting&lnk_Next_Step=Next&lnk_admin_password=&lnk_admin_password2=");
            Assert.Contains("value=\"databasesetting\"", _Page);
            Assert.Contains("please input password", _Page);

            _Page = Request("lnk_Wizard_Step=databasesetting&lnk_Next_Step=Next&lnk_admin_password=one&lnk_admin_password2=two");
            Assert.Contains("value=\"databasesetting\"", _Page);
            Assert.Contains("password not match", _Page);
        }

        [Fact]
        public void PackagesListsTheZipFilesOfAFolder()
        {
            Directory.CreateDirectory(_Root + "packages/inner.zip");
            File.WriteAllText(_Root + "packages/a.zip", "");
            File.WriteAllText(_Root + "packages/B.ZIP", "");
            File.WriteAllText(_Root + "packages/c.txt", "");

            Install _Install = new Install();
            Assert.Equal(new String[] { "B.ZIP", "a.zip" },
                _Install.Packages(new DirectoryInfo(_Root + "packages")).Select(Path.GetFileName).OrderBy(_Name => _Name, StringComparer.Ordinal));
            Assert.Empty(_Install.Packages(new FileInfo(_Root + "packages/a.zip")));
            Assert.Empty(_Install.Packages(new DirectoryInfo(_Root + "missing")));
        }
    }
}
