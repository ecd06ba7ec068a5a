/*
 * Drives the install wizard in-process, one request at a time: each test gets a fresh temporary
 * root holding copies of web/system and web/install and an empty cfg folder, builds an HttpContext
 * for one query string, and inspects the rendered page. The lnk_ fields carry the current step,
 * the Next or Previous button and the entered settings, and a page's value="step" attribute shows
 * where the wizard landed. xUnit makes a new instance for each test, so every test gets its own
 * root and its own database name on the server at SQLSERVER_PORT. Dispose removes the root
 * afterwards.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;

using Ixlelin.Framework.Util;
using Xunit;

namespace Ixlelin.Framework.Tests
{
    // Each test runs the wizard as install/Default.aspx joins it, on its own copy of web/.
    public class InstallTests : IDisposable
    {
        /// <summary>
        /// The trailing slash lets paths be built by concatenation, as in _Root + "cfg".
        /// </summary>
        private String _Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
        /// <summary>
        /// Holds the last request's context so a test can read its response status after Request
        /// returns.
        /// </summary>
        private HttpContext _Context;

        // the SQL Server stand-in that stubs/SqlServer/setup.sh starts
        private String _Database = "lnk_database_host=localhost," + (Environment.GetEnvironmentVariable("SQLSERVER_PORT") ?? "1433")
            + "&lnk_database_username=sa&lnk_database_name=ixlelin_" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Read from SA_PASSWORD when set, so the tests can reach a server configured with another
        /// password.
        /// </summary>
        private String _Password = Environment.GetEnvironmentVariable("SA_PASSWORD") ?? "Ixlelin-sa1";

        /// <summary>
        /// Only system, install and an empty cfg exist at first; temp, packages and any other
        /// folder exist only if a test creates it.
        /// </summary>
        public InstallTests()
        {
            Copy(Path.Combine(Source(), "..", "..", "web", "system"), _Root + "system");
            Copy(Path.Combine(Source(), "..", "..", "web", "install"), _Root + "install");
            Directory.CreateDirectory(_Root + "cfg");
        }

        public void Dispose()
        {
            // Deletes the whole root recursively, including whatever the wizard wrote into cfg and
            // temp.
            Directory.Delete(_Root, true);
        }

        /// <summary>
        /// CallerFilePath supplies this source file's path at compile time, so web/ is found two
        /// folders above the test project wherever the tests run.
        /// </summary>
        private static String Source([CallerFilePath] String file = "")
        {
            return Path.GetDirectoryName(file);
        }

        /// <summary>
        /// Copies recursively; File.Copy without overwrite would throw on an existing target, which
        /// a fresh root never has.
        /// </summary>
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
            // SimpleWorkerRequest maps the virtual /install onto _Root, so the page works on the
            // copied tree; setting HttpContext.Current lets ZZGeneral.XRequest read this query.
            _Context = new HttpContext(new SimpleWorkerRequest("/install", _Root, "Default.aspx", query, new StringWriter()));
            HttpContext.Current = _Context;

            Install _Install = new Install();
            _Install.OnInit(_Context);

            // as install/Default.aspx joins it
            StringWriter _Writer = new StringWriter();
            // A redirecting request renders nothing, so Request returns an empty string and a test
            // checks _Context.Response.StatusCode instead.
            if (!_Context.Response.IsRequestBeingRedirected)
            {
                _Install.Render(new HtmlTextWriter(_Writer));
            }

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
            // A page with no # left shows that every template marker was filled or removed.
            Assert.DoesNotContain("#", _Page);
        }

        [Fact]
        public void NextKeepsLanguageAndPrevStepsBack()
        {
            // The tst language overrides two titles, so the page shows which language it used.
            File.WriteAllText(_Root + "system/lang/tst.lang", "{ \"DatabaseSetting\": \"Test Settings\", \"Diagnostics\": \"Test Diagnostics\" }");

            String _Page = Request("lnk_Wizard_Step=diagnostics&lnk_LOGON_LANG=tst&lnk_Next_Step=Next");
            Assert.Contains("value=\"databasesetting\"", _Page);
            Assert.Contains("<h2>Test Settings</h2>", _Page);

            // No language is sent here, yet the title still comes from tst, so the choice carries
            // over between requests.
            _Page = Request("lnk_Wizard_Step=databasesetting&lnk_Prev_Step=Previous");
            Assert.Contains("value=\"diagnostics\"", _Page);
            Assert.Contains("<h2>Test Diagnostics</h2>", _Page);
        }

        [Fact]
        public void DatabaseSettingWantsTheSameAdminPasswordTwice()
        {
            // Empty and mismatched passwords each keep the wizard on databasesetting, with its own
            // message.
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
            // A folder named like a zip, a non-zip file and an uppercase extension check that only
            // files ending in .zip, in any case, are listed.
            Directory.CreateDirectory(_Root + "packages/inner.zip");
            File.WriteAllText(_Root + "packages/a.zip", "");
            File.WriteAllText(_Root + "packages/B.ZIP", "");
            File.WriteAllText(_Root + "packages/c.txt", "");

            Install _Install = new Install();
            // An ordinal sort puts B.ZIP before a.zip, so the comparison does not depend on
            // directory listing order.
            Assert.Equal(new String[] { "B.ZIP", "a.zip" },
                _Install.Packages(new DirectoryInfo(_Root + "packages")).Select(Path.GetFileName).OrderBy(_Name => _Name, StringComparer.Ordinal));
            // A file and a missing folder each give an empty list rather than an exception.
            Assert.Empty(_Install.Packages(new FileInfo(_Root + "packages/a.zip")));
            Assert.Empty(_Install.Packages(new DirectoryInfo(_Root + "missing")));
        }

        [Fact]
        public void DatabaseSettingOpensTheSchemaStepWithTheRightLogin()
        {
            // The expected text is PostgreSQL's own wording, which the server on SQLSERVER_PORT
            // reports as its login failure.
            String _Page = Request("lnk_Wizard_Step=databasesetting&lnk_Next_Step=Next&lnk_admin_password=a&lnk_admin_password2=a&" + _Database + "&lnk_database_password=wrong");
            Assert.Contains("value=\"databasesetting\"", _Page);
            Assert.Contains("password authentication failed for user \"sa\"", _Page);

            // With the right password the wizard moves to databaseschema, so the login is checked
            // before the step is left.
            _Page = Request("lnk_Wizard_Step=databasesetting&lnk_Next_Step=Next&lnk_admin_password=a&lnk_admin_password2=a&" + _Database + "&lnk_database_password=" + _Password);
            Assert.Contains("value=\"databaseschema\"", _Page);
        }

        [Fact]
        public void SchemaAndDataStepsInstallTheDatabase()
        {
            // a separator in the database name stays part of the name
            Request("lnk_Wizard_Step=databasesetting&lnk_Prev_Step=Previous&lnk_admin_user=Boss&lnk_admin_password=secret&lnk_admin_password2=secret&"
                + _Database.Replace("ixlelin_", "ixlelin%3B") + "&lnk_database_password=" + _Password);

            // without its script a step stays
            File.Move(_Root + "install/sql/fms_ixlelin.sql", _Root + "schema.sql");
            // The script is moved back right after this request, so the following requests see the
            // full install tree again.
            String _Page = Request("lnk_Wizard_Step=databaseschema&lnk_Next_Step=Next");
            Assert.Contains("value=\"databaseschema\"", _Page);
            File.Move(_Root + "schema.sql", _Root + "install/sql/fms_ixlelin.sql");

            _Page = Request("lnk_Wizard_Step=databaseschema&lnk_Next_Step=Next");
            Assert.Contains("value=\"databasedata\"", _Page);
            Assert.Matches("Statements done: [1-9][0-9]*, statements failed: 0<", _Page);

            // the tables exist now: the schema fails a second time, and the step stays
            _Page = Request("lnk_Wizard_Step=databaseschema&lnk_Next_Step=Next");
            Assert.Contains("value=\"databaseschema\"", _Page);
            Assert.Contains("statements failed: 1<", _Page);

            // The data step likewise stays put while its script is missing.
            File.Move(_Root + "install/sql/fms_ixlelin_data.sql", _Root + "data.sql");
            _Page = Request("lnk_Wizard_Step=databasedata&lnk_Next_Step=Next");
            Assert.Contains("value=\"databasedata\"", _Page);
            File.Move(_Root + "data.sql", _Root + "install/sql/fms_ixlelin_data.sql");

            _Page = Request("lnk_Wizard_Step=databasedata&lnk_Next_Step=Next");
            Assert.Contains("value=\"final\"", _Page);

            // installed: the wizard's steps send a visitor away
            Assert.Equal("", Request("lnk_Wizard_Step=databasedata&lnk_Next_Step=Next"));
            // The 302 status confirms that the empty page above came from a redirect.
            Assert.Equal(302, _Context.Response.StatusCode);

            // The wizard stores the connection string in cfg/setting.config under
            // NIX.ConnectionString, the nested shape VContexts writes.
            String _StrConn = (String)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(_Root + "cfg/setting.config"))["NIX"]["ConnectionString"];

            using (SqlConnection _SqlConnection = new SqlConnection(_StrConn))
            {
                _SqlConnection.Open();

                SqlCommand _SqlCommand = new SqlCommand("select count(*) from ZNUSERTM where LOGON_ID=@id and LOGON_MD5=@md5 and LOGON_LANG=@lang", _SqlConnection);
                _SqlCommand.Parameters.AddWithValue("@id", "Boss");
                // The expected hash is the MD5 of MD5("secret") followed by "-" and the
                // lower-cased user id, so Boss gives "-boss"; eng is expected because no language
                // was chosen.
                _SqlCommand.Parameters.AddWithValue("@md5", ZString.ComputeHash(ZString.ComputeHash("secret") + "-boss"));
                _SqlCommand.Parameters.AddWithValue("@lang", "eng");
                Assert.Equal(1, Convert.ToInt32(_SqlCommand.ExecuteScalar()));
            }
        }

        [Fact]
        public void FinalRemovesTheTemporarySettingAndLeaves()
        {
            Directory.CreateDirectory(_Root + "temp");
            // A temporary setting file is planted so the final step can be seen to delete it
            // before redirecting.
            File.WriteAllText(_Root + "temp/setting.tmp", "{}");

            Request("lnk_Wizard_Step=final&lnk_Next_Step=Next");
            Assert.False(File.Exists(_Root + "temp/setting.tmp"));
            Assert.Equal(302, _Context.Response.StatusCode);
        }
    }
}
