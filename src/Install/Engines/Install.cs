/*
 * Runs a web setup wizard with the steps diagnostics, databasesetting, databaseschema,
 * databasedata and final, keeping the values entered between requests in temp\setting.tmp. OnInit
 * reads that file into _VContexts and applies the posted form values. It then moves
 * lnk_Wizard_Step forward or back and, on the schema and data steps, runs the SQL scripts against
 * SQL Server, counting results in SQL_OK and SQL_ERROR. _Render then checks the environment,
 * validates the admin passwords, writes the temporary file back and fills the Install.tpl
 * template, whose getCaption calls go to the static Captions lookup. The data step ends by writing
 * cfg\setting.config; once that file exists, OnInit redirects every request except the final step
 * away.
 */
using Dot.StreamObject;
using Dot.Tmpl;

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web;
using System.Web.UI;

using System.Data.Common;
using System.Data.SqlClient;
using System.IO;

using System.Text;

using Ixlelin.Framework.Util;
using Ixlelin.Framework.Business;


namespace Ixlelin.Framework
{
    /// <summary>
    /// Instance fields hold the wizard state that OnInit builds and _Render reads, while the static
    /// caption fields are shared by all instances.
    /// </summary>
    public class Install : AComponent
    {
        private const String ZFILE_NAME = "Install";
        private StreamContext _Trans;
        public StreamContext Trans
        {
            get { return _Trans; }
            set { _Trans = value; }
        }

        private String _ZZLOGON_SSD = "";


        private string lnk_Path = "";
        private string lnk_action = "";
        /// <summary>
        /// Holds the posted name of the step the page was on; OnInit replaces it with the step to
        /// show, and an empty value becomes diagnostics.
        /// </summary>
        private string lnk_Wizard_Step = "";
        /// <summary>
        /// Relative to APP_PATH, like the other paths here; OnInit treats the existence of this
        /// file as a finished install.
        /// </summary>
        private string setting_file = "cfg\\setting.config";
        /// <summary>
        /// Holds setting.tmp, which carries the wizard values between requests, and the read.log
        /// written by Diagnostics_Temporary.
        /// </summary>
        private string temporary_directory = "temp";

        /// <summary>
        /// Both scripts are split by ZZGeneral.ParseSqlFile and run one statement at a time;
        /// _Render reports whether each file exists.
        /// </summary>
        private string _schema_script = "install\\sql\\fms_ixlelin.sql";
        private string _data_script = "install\\sql\\fms_ixlelin_data.sql";

        /// <summary>
        /// Shown on the database settings form, filled either with the connection error from
        /// Diagnostics_ConnectionString or with a password message from _Render.
        /// </summary>
        private String databasesetting_message = "";

        /// <summary>
        /// Count the statements that ran and that failed in this request; Create_Database_Schema
        /// and Create_Database_Data reset both, ExecuteNonQuery adds to them, and OnInit only
        /// advances past the schema and data steps when SQL_ERROR is zero.
        /// </summary>
        private int SQL_OK = 0;
        private int SQL_ERROR = 0;

        /// <summary>
        /// Each holds the posted value of its button; a non-empty value is what marks that button
        /// as pressed.
        /// </summary>
        private string lnk_Prev_Step = "";
        private string lnk_Next_Step = "";

        /// <summary>
        /// Static because the static Captions method reads them; _Render sets both before the
        /// template runs, so every instance sees the last values set.
        /// </summary>
        private static string lnk_LOGON_LANG = "eng";
        private static string lnk_APP_PATH = "";

        /// <summary>
        /// Shared caption cache: _CaptionData keys join the language and caption with an
        /// underscore, e.g. eng_Title, so captions of several languages can sit side by side.
        /// </summary>
        private static VContexts _Captions = new VContexts();
        private static Dictionary<String, String> _CaptionData = new Dictionary<String, String>();

        private XLaunchManagement _LaunchManagement = XLaunchManagement.getInstance();
        /// <summary>
        /// Wizard values by key, loaded from setting.tmp in ReadTemporarySetting and saved back by
        /// WriteTemporarySetting.
        /// </summary>
        private VContexts _VContexts = new VContexts();

        public Install()
        {
        }

        /// <summary>
        /// Replaces _VContexts with a fresh one first, so when setting.tmp is missing every key
        /// starts empty rather than keeping earlier values.
        /// </summary>
        public void ReadTemporarySetting()
        {

            _VContexts = new VContexts();

            if (File.Exists(APP_PATH + temporary_directory + "\\setting.tmp"))
            {

                using (StreamReader _StreamReader = new StreamReader(APP_PATH + temporary_directory + "\\setting.tmp"))
                {
                    _VContexts = new VContexts(_StreamReader.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// Fills only keys that are still empty, so values entered by the user or read from
        /// setting.tmp win; the passwords get no default. OnInit calls this last, after any step
        /// handling.
        /// </summary>
        public void DefaultSetting()
        {
            if (_VContexts.getValue("lnk_admin_user") == "")
                _VContexts.setValue("lnk_admin_user", "admin");

            if (_VContexts.getValue("lnk_LOGON_LANG") == "")
                _VContexts.setValue("lnk_LOGON_LANG", "eng");

            if (_VContexts.getValue("lnk_database_host") == "")
                _VContexts.setValue("lnk_database_host", "localhost");
            
            if (_VContexts.getValue("lnk_database_name") == "")
                _VContexts.setValue("lnk_database_name", "ixlelin");

            if (_VContexts.getValue("lnk_database_username") == "")
                _VContexts.setValue("lnk_database_username", "sa");



        }

        /// <summary>
        /// Overwrites setting.tmp with the text form of _VContexts, since StreamWriter.Write of an
        /// object writes its ToString; ReadTemporarySetting parses that text back on the next
        /// request. The temp directory must exist, which Diagnostics_Temporary ensures because
        /// _Render runs it first.
        /// </summary>
        public void WriteTemporarySetting()
        {
            

            StreamWriter _StreamWriter = new StreamWriter(APP_PATH + temporary_directory + "\\setting.tmp", false);

            _StreamWriter.Write(_VContexts);
            _StreamWriter.Flush();

            _StreamWriter.Close();
        }


        /// <summary>
        /// Template function behind getCaption, where args[0] is the caption key. On a cache miss
        /// it loads the whole system\lang\&lt;language&gt;.lang file into _CaptionData, then
        /// returns the cached text. It returns the key itself when the file or entry is missing or
        /// anything throws. E.g. with language eng and key Save, an eng.lang without Save returns
        /// Save, and the file is read again on each later miss.
        /// </summary>
        public static string Captions(Object[] args)
        {
            String _Header = (String)args[0];

            try
            {
                // _Render copies this from _VContexts, which can be empty; an empty language falls
                // back to eng.
                if (lnk_LOGON_LANG == "")
                    lnk_LOGON_LANG = "eng";

                if (!_CaptionData.ContainsKey(lnk_LOGON_LANG + "_" + _Header))
                {
                    // Logs the language file path at error level on every miss, before knowing
                    // whether the file exists.
                    ZZTrace.Error(ZFILE_NAME, lnk_APP_PATH + "system\\lang\\" + lnk_LOGON_LANG + ".lang");


                    if (File.Exists(lnk_APP_PATH + "system\\lang\\" + lnk_LOGON_LANG + ".lang"))
                    {

                        using (StreamReader _MenuReader = new StreamReader(lnk_APP_PATH + "system\\lang\\" + lnk_LOGON_LANG + ".lang"))
                        {
                            // The static _Captions is replaced by the parsed file on each load;
                            // only _CaptionData keeps entries across loads.
                            _Captions = new VContexts(_MenuReader.ReadToEnd());
                            foreach (String _CaptionEntry in _Captions.Names)
                            {
                                _CaptionData[lnk_LOGON_LANG + "_" + _CaptionEntry] = _Captions.getValue(_CaptionEntry);
                            }
                        }

                    }

                }

                if (_CaptionData.ContainsKey(lnk_LOGON_LANG + "_" + _Header))
                {
                    return _CaptionData[lnk_LOGON_LANG + "_" + _Header];
                }
            }
            catch (Exception _Exception)
            {
                // Failures are logged with HTML separators and the key is returned, so a broken
                // language file does not stop the page from rendering.
                String eMessage = "<HR>Message=[" + _Exception.Message + "]"
                    + "<HR>Source=[" + _Exception.Source + "]"
                    + "<HR>StackTrace=[" + _Exception.StackTrace + "]"
                    + "<HR>TargetSite=[" + _Exception.TargetSite + "]";

                ZZTrace.Error(ZFILE_NAME, eMessage);
            }

            return _Header;
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted T-SQL literal, e.g. O'Neil becomes
        /// O''Neil; null stays null.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        // each value quoted where it holds a separator, so that it stays one value of its keyword
        private string ConnectionString(string database)
        {
            DbConnectionStringBuilder _Builder = new DbConnectionStringBuilder();

            _Builder["server"] = _VContexts.getValue("lnk_database_host");
            _Builder["database"] = database;
            _Builder["uid"] = _VContexts.getValue("lnk_database_username");
            _Builder["pwd"] = _VContexts.getValue("lnk_database_password");

            // A trailing semicolon is added; the result serves the connections here and is also
            // stored as the ConnectionString in the settings file.
            return _Builder.ConnectionString + ";";
        }

        /// <summary>
        /// Asks master whether a database named lnk_database_name exists, passing the name as a
        /// parameter. Any failure, such as a wrong host or password, is swallowed and gives false,
        /// so false means either absent or unreachable.
        /// </summary>
        public bool CheckDatabaseExist()
        {
            bool _Result = false;

            try
            {

                string _StrConn = ConnectionString("master");

                using (SqlConnection tConnection = new SqlConnection(_StrConn))
                {
                    tConnection.Open();

                    string _Query = "select count(*) from  dbo.sysdatabases where name=@name";

                    SqlCommand _SqlCommand = new SqlCommand(_Query, tConnection);
                    _SqlCommand.Parameters.AddWithValue("@name", _VContexts.getValue("lnk_database_name") ?? "");

                    // ExecuteScalar returns the count as an object, and Convert turns it into an
                    // int.
                    if (System.Convert.ToInt32(_SqlCommand.ExecuteScalar()) > 0)
                    {
                        _Result = true;
                    }

                    tConnection.Close();
                }
            }
            catch (Exception _Exception)
            {
            }

            return _Result;
        }

        /// <summary>
        /// Creates the database named lnk_database_name over a master connection; returns false on
        /// any error, including when a database of that name already exists.
        /// </summary>
        public bool Create_Blank_Database()
        {

            try
            {

                //auto create database
                string _StrConn = ConnectionString("master");

                using (SqlConnection tConnection = new SqlConnection(_StrConn))
                {
                    tConnection.Open();

                    // The name is bracket-quoted with each ] doubled, so my]db becomes [my]]db]
                    // and stays one identifier; a null name becomes empty.
                    string _Query = "CREATE DATABASE [" + (_VContexts.getValue("lnk_database_name") ?? "").Replace("]", "]]") + "]";

                    SqlCommand _SqlCommand = new SqlCommand(_Query, tConnection);
                    _SqlCommand.ExecuteNonQuery();

                    tConnection.Close();

                    return true;
                }
            }
            catch (Exception _Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Checks only that the server accepts the login, connecting to master rather than the
        /// chosen database. On failure the driver's message goes into databasesetting_message for
        /// the form.
        /// </summary>
        public bool Diagnostics_ConnectionString()
        {

            try
            {
                

                string _StrConn = ConnectionString("master");

                using (SqlConnection tConnection = new SqlConnection(_StrConn))
                {
                    tConnection.Open();
                    tConnection.Close();
                    return true;
                }
            }
            catch (Exception _Exception)
            {
                databasesetting_message = _Exception.Message;
            }

            return false;


        }

        /// <summary>
        /// Creates the temp directory when it is missing, then proves it writable by writing and
        /// deleting read.log; any I/O error gives false.
        /// </summary>
        public bool Diagnostics_Temporary()
        {

            try
            {

                if (!Directory.Exists(APP_PATH + temporary_directory))
                {
                    Directory.CreateDirectory(APP_PATH + temporary_directory);
                }

                StreamWriter _StreamWriter = new StreamWriter(APP_PATH + temporary_directory + "\\read.log", false);

                _StreamWriter.WriteLine("testing");
                _StreamWriter.Flush();

                _StreamWriter.Close();

                if (File.Exists(APP_PATH + temporary_directory + "\\read.log"))
                {
                    File.Delete(APP_PATH + temporary_directory + "\\read.log");
                }

                return true;


            }
            catch (Exception _Exception)
            {
            }

            return false;


        }

        /// <summary>
        /// Tests write access to the cfg directory by creating and deleting cfg\setting.config2; a
        /// missing cfg directory also gives false.
        /// </summary>
        public bool Diagnostics_Setting()
        {

            try
            {


                // a file beside the settings file is written: the settings file itself stays where it is
                StreamWriter _StreamWriter = new StreamWriter(APP_PATH + setting_file + "2", false);

                _StreamWriter.WriteLine("testing");
                _StreamWriter.Flush();

                _StreamWriter.Close();

                if (File.Exists(APP_PATH + setting_file + "2"))
                {
                    File.Delete(APP_PATH + setting_file + "2");

                }

                return true;

            }
            catch (Exception _Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Creates the database if CheckDatabaseExist reports it missing, then runs each statement
        /// of the schema script on its own, so a failing statement is counted and logged while the
        /// rest still run. E.g. 40 statements with 3 failures leave SQL_OK at 37 and SQL_ERROR at
        /// 3. The result is true in every path, so callers read SQL_ERROR instead.
        /// </summary>
        public bool Create_Database_Schema()
        {
            SQL_OK = 0;
            SQL_ERROR = 0;

            
            try
            {
                if (!CheckDatabaseExist())
                {
                    // A failed create is counted but the script is still attempted against the
                    // named database; an error opening it lands in the outer catch and adds one
                    // more.
                    if (!Create_Blank_Database())
                    {
                        SQL_ERROR = SQL_ERROR + 1;
                    }
                }



                // Connects to the chosen database rather than master, so the script's statements
                // run in it.
                string _StrConn = ConnectionString(_VContexts.getValue("lnk_database_name"));

                using (SqlConnection tConnection = new SqlConnection(_StrConn))
                {
                    tConnection.Open();

                    List<String> _SQLList = ZZGeneral.ParseSqlFile(APP_PATH + _schema_script);

                    foreach (String _SQLText in _SQLList)
                    {
                        try
                        {

                            SqlCommand _SqlCommand = new SqlCommand(_SQLText, tConnection);
                            _SqlCommand.ExecuteNonQuery();

                            SQL_OK = SQL_OK + 1;
                        }
                        catch (Exception _Exception)
                        {
                            SQL_ERROR = SQL_ERROR + 1;

                            ZZTrace.Error(ZFILE_NAME, " ERROR  " + _Exception.Message);
                            ZZTrace.Error(ZFILE_NAME, _SQLText);
                        }
                    }
                }
            }
            catch (Exception _Exception)
            {
                SQL_ERROR = SQL_ERROR + 1;

                ZZTrace.Error(ZFILE_NAME, _Exception.Message);
            }

            return true;
        }

        /// <summary>
        /// Runs one statement on the chosen database and adds to SQL_OK or SQL_ERROR without
        /// resetting them. Only statement errors are caught and give false; an error opening the
        /// connection propagates to the caller. Success means the statement ran, even if it changed
        /// no rows.
        /// </summary>
        public bool ExecuteNonQuery(string sql)
        {
            string _StrConn = ConnectionString(_VContexts.getValue("lnk_database_name"));

            using (SqlConnection tConnection = new SqlConnection(_StrConn))
            {
                tConnection.Open();

                try
                {
                    SqlCommand _SqlCommand = new SqlCommand(sql, tConnection);
                    _SqlCommand.ExecuteNonQuery();

                    SQL_OK = SQL_OK + 1;
                    return true;
                }
                catch (Exception _Exception)
                {
                    SQL_ERROR = SQL_ERROR + 1;

                    ZZTrace.Error(ZFILE_NAME, " ERROR  " + _Exception.Message);
                    ZZTrace.Error(ZFILE_NAME, sql);
                }
            }

            return false;

        }

        /// <summary>
        /// Same flow as Create_Database_Schema with the data script, except the script is skipped
        /// when creating the blank database failed, which leaves SQL_ERROR at 1.
        /// </summary>
        public bool Create_Database_Data()
        {

            SQL_OK = 0;
            SQL_ERROR = 0;

            try
            {
                if (!CheckDatabaseExist())
                {
                    if (!Create_Blank_Database())
                    {
                        SQL_ERROR = SQL_ERROR + 1;
                    }
                }

                if(SQL_ERROR == 0)
                {
                    string _StrConn = ConnectionString(_VContexts.getValue("lnk_database_name"));

                    using (SqlConnection tConnection = new SqlConnection(_StrConn))
                    {
                        tConnection.Open();

                        List<String> _SQLList = ZZGeneral.ParseSqlFile(APP_PATH + _data_script);

                        foreach (String _SQLText in _SQLList)
                        {
                            try
                            {

                                SqlCommand _SqlCommand = new SqlCommand(_SQLText, tConnection);
                                _SqlCommand.ExecuteNonQuery();

                                SQL_OK = SQL_OK + 1;
                            }
                            catch (Exception _Exception)
                            {
                                SQL_ERROR = SQL_ERROR + 1;

                                ZZTrace.Error(ZFILE_NAME, " ERROR  " + _Exception.Message);
                                ZZTrace.Error(ZFILE_NAME, _SQLText);
                            }
                        }
                    }
                }
            }
            catch (Exception _Exception)
            {
                SQL_ERROR = SQL_ERROR + 1;

                ZZTrace.Error(ZFILE_NAME, _Exception.Message);
            }

            return true;
        }







        /// <summary>
        /// Runs the wizard for one request. It reads the step and buttons, restores setting.tmp and
        /// applies the posted database and admin fields, then performs the action of the current
        /// step and picks the step to show. _Render later shows lnk_Wizard_Step and the values left
        /// in _VContexts.
        /// </summary>
        public override void OnInit(HttpContext objHttpContext)
        {
            // The physical application path is prefixed to every relative path here without a
            // separator, so it needs its trailing backslash.
            APP_PATH = objHttpContext.Request.ServerVariables["APPL_PHYSICAL_PATH"];
            lnk_Path = objHttpContext.Request.Path;
            lnk_Wizard_Step = ZZGeneral.XRequest("lnk_Wizard_Step");

            lnk_Next_Step = ZZGeneral.XRequest("lnk_Next_Step");
            lnk_Prev_Step = ZZGeneral.XRequest("lnk_Prev_Step");

            if (lnk_Next_Step != "")
            {
                lnk_action = "next";
            }

            // Checked after next, so when both buttons are posted the action is prev.
            if (lnk_Prev_Step != "")
            {
                lnk_action = "prev";
            }


            // Read before the posted fields below, so form input overwrites the saved values
            // rather than the reverse.
            ReadTemporarySetting();

            // The form fields are taken whenever the posted step is databasesetting, for next and
            // prev alike, so going back keeps what was typed.
            if (lnk_Wizard_Step == "databasesetting")
            {
                _VContexts.setValue("lnk_database_host", ZZGeneral.XRequest("lnk_database_host"));
                _VContexts.setValue("lnk_database_name", ZZGeneral.XRequest("lnk_database_name"));
                _VContexts.setValue("lnk_database_username", ZZGeneral.XRequest("lnk_database_username"));
                _VContexts.setValue("lnk_database_password", ZZGeneral.XRequest("lnk_database_password"));

                _VContexts.setValue("lnk_admin_user", ZZGeneral.XRequest("lnk_admin_user"));
                _VContexts.setValue("lnk_admin_password", ZZGeneral.XRequest("lnk_admin_password"));
                _VContexts.setValue("lnk_admin_password2", ZZGeneral.XRequest("lnk_admin_password2"));



            }


            // Traces the action at error level; the .2.. and .3.. traces below mark the data step
            // and the settings file write.
            ZZTrace.Error(ZFILE_NAME, ".1.." + lnk_action);

            try
            {
                // installed once the settings file is written: only the final step, which leaves the wizard, goes on
                if (File.Exists(APP_PATH + setting_file) && lnk_Wizard_Step != "final")
                {
                    objHttpContext.Response.Redirect("..");
                    return;
                }

                if (lnk_action == "next")
                {

                    // On next the chain is diagnostics, databasesetting, databaseschema,
                    // databasedata, final; a step whose check fails stays put, so the same page
                    // shows again with SQL_OK, SQL_ERROR or databasesetting_message.
                    if (lnk_Wizard_Step == "diagnostics")
                    {
                        // The language is taken only from the diagnostics page.
                        _VContexts.setValue("lnk_LOGON_LANG", ZZGeneral.XRequest("lnk_LOGON_LANG"));

                        lnk_Wizard_Step = "databasesetting";

                    }
                    else if (lnk_Wizard_Step == "databasesetting")
                    {


                        // Only a working login to master lets the wizard reach the schema step;
                        // otherwise the message set by Diagnostics_ConnectionString is shown.
                        if (Diagnostics_ConnectionString())
                        {
                            lnk_Wizard_Step = "databaseschema";
                        }


                    }
                    else if (lnk_Wizard_Step == "databaseschema")
                    {

                        if (Diagnostics_ConnectionString())
                        {

                            // Advances only when no statement of the script failed; a retry runs
                            // the whole script again.
                            Create_Database_Schema();

                            if (SQL_ERROR == 0)
                            {
                                lnk_Wizard_Step = "databasedata";
                            }

                        }

                        
                    }
                    else if (lnk_Wizard_Step == "databasedata")
                    {
                        ZZTrace.Error(ZFILE_NAME, ".2..");
                        if (Diagnostics_ConnectionString())
                        {

                            // Create_Database_Data resets the counters, so SQL_ERROR below
                            // reflects only database creation and the data script.
                            Create_Database_Data();

                            if (SQL_ERROR == 0)
                            {

                                // An empty admin name or language falls back here too, since
                                // DefaultSetting only runs after this step.
                                if (_VContexts.getValue("lnk_admin_user") == "")
                                {
                                    _VContexts.setValue("lnk_admin_user", "admin");
                                }

                                if (_VContexts.getValue("lnk_LOGON_LANG") == "")
                                {
                                    _VContexts.setValue("lnk_LOGON_LANG", "eng");
                                }

                                // Hashes the password, appends a dash and the lowercased user
                                // name, then hashes again. For user Admin the inner text is
                                // hash(password) + "-admin", so the stored value depends on the
                                // name but not on its case.
                                string ZZLOGON_MD5 = ZString.ComputeHash(ZString.ComputeHash(_VContexts.getValue("lnk_admin_password")) + "-" + _VContexts.getValue("lnk_admin_user").ToLower());

                                // Renames the row whose LOGON_ID is admin to the chosen user and
                                // sets its hash and language, with each value quote-escaped by
                                // SqlText. The settings file is written only if this statement ran
                                // without error.
                                if(ExecuteNonQuery("UPDATE ZNUSERTM SET LOGON_LANG='" + SqlText(_VContexts.getValue("lnk_LOGON_LANG"))
                                    + "', LOGON_MD5='" + SqlText(ZZLOGON_MD5) + "',LOGON_ID='" + SqlText(_VContexts.getValue("lnk_admin_user")) + "' WHERE LOGON_ID='admin'"))
                                {


                                    // The settings file keeps the connection string to the chosen
                                    // database, built the same way as the wizard's own
                                    // connections.
                                    string _StrConn = ConnectionString(_VContexts.getValue("lnk_database_name"));

                                    // Written as an indented document with debug and cache off and
                                    // one connection entry named NIX of type MsSqlServer.
                                    VContexts _CFG = new VContexts();

                                    _CFG.Indented = true;

                                    _CFG.setBoolean("debug", false);
                                    _CFG.setBoolean("cache", false);

                                    VContexts _Connection = new VContexts();

                                    _Connection.Indented = true;

                                    _Connection.setValue("Caption", "NIX");
                                    _Connection.setValue("Type", "MsSqlServer");
                                    _Connection.setValue("ConnectionString", _StrConn);

                                    _CFG.setValue("NIX", _Connection);

                                    ZZTrace.Error(ZFILE_NAME, ".3.." + APP_PATH + setting_file);

                                    // Writing this file ends the install: from the next request
                                    // on, OnInit redirects every step except final away from the
                                    // wizard.
                                    StreamWriter _StreamWriter = new StreamWriter(APP_PATH + setting_file, false);

                                    _StreamWriter.WriteLine(_CFG);
                                    _StreamWriter.Flush();

                                    _StreamWriter.Close();

                                    ZZTrace.Error(ZFILE_NAME, "Completed.");

                                    CFGLite.Clear("NIX");

                                    Setting.Instance().Clear();
                                    XLiveManagement.getInstance().Clear();

                                    // Shows the final page, where pressing next deletes
                                    // setting.tmp and leaves the wizard.
                                    lnk_Wizard_Step = "final";

                                }
                            }
                            else
                            {
                                // SQL_ERROR above zero keeps the data step, and the counts appear
                                // on the page.
                                ZZTrace.Error(ZFILE_NAME, "...");
                            }

                        }


                    }
                    else if (lnk_Wizard_Step == "final")
                    {
                        // Repeats the three Clear calls made after the settings write, removes
                        // setting.tmp and sends the browser to the parent path.
                        CFGLite.Clear("NIX");
                        Setting.Instance().Clear();
                        XLiveManagement.getInstance().Clear();

                        if (File.Exists(APP_PATH + temporary_directory + "\\setting.tmp"))
                        {
                            File.Delete(APP_PATH + temporary_directory + "\\setting.tmp");
                        }
                        
                        
                        objHttpContext.Response.Redirect("..");
                    }


                }
                else if (lnk_action == "prev")
                {

                    // Prev walks one step back; diagnostics and final have no previous step and
                    // stay as they are.
                    if (lnk_Wizard_Step == "databasesetting")
                    {
                        lnk_Wizard_Step = "diagnostics";
                    }
                    else if (lnk_Wizard_Step == "databaseschema")
                    {
                        lnk_Wizard_Step = "databasesetting";
                    }
                    else if (lnk_Wizard_Step == "databasedata")
                    {
                        lnk_Wizard_Step = "databaseschema";
                    }


                }

                // A first visit, with no posted step, starts at diagnostics.
                if (lnk_Wizard_Step == "")
                {
                    lnk_Wizard_Step = "diagnostics";
                }
            }
            catch (Exception _Exception)
            {
                // Any step error is logged, and the page still renders with the current
                // lnk_Wizard_Step.
                String eMessage = "<HR>Message=[" + _Exception.Message + "]"
                    + "<HR>Source=[" + _Exception.Source + "]"
                    + "<HR>StackTrace=[" + _Exception.StackTrace + "]"
                    + "<HR>TargetSite=[" + _Exception.TargetSite + "]";

                ZZTrace.Error(ZFILE_NAME, eMessage);
            }


            // Runs even after an error, so the form shows defaults for any empty field.
            DefaultSetting();




        }



        public override void Render(HtmlTextWriter objTextWriter)
        {
            _Render(objTextWriter);
           
        }

        /// <summary>
        /// Lists the full paths of .zip files directly inside a directory, matching the extension
        /// in any case (A.ZIP counts); subdirectories are not searched. A missing path or a file
        /// path gives an empty list.
        /// </summary>
        public List<String> Packages(FileSystemInfo _FileInfo)
        {

            List<String> _Result = new List<String>();

            if (!_FileInfo.Exists)
            {
                return _Result;
            }

            DirectoryInfo _Directory = _FileInfo as DirectoryInfo;

            if (_Directory == null)
            {
                return _Result;
            }

            FileSystemInfo[] _FileSystemInfos = _Directory.GetFileSystemInfos();

            for (var i = 0; i < _FileSystemInfos.Length; i++)
            {


                FileInfo _FileInfoX = _FileSystemInfos[i] as FileInfo;

                if (_FileInfoX != null)
                {
                    if (Path.GetExtension(_FileInfoX.FullName).ToLower() == ".zip")
                    {
                        _Result.Add(_FileInfoX.FullName);
                    }
                }
            }



            return _Result;
        }





        /// <summary>
        /// Builds the page from system\templates\Install.tpl: environment checks, the password
        /// check, saving setting.tmp, every wizard value, then the template run. It reads the state
        /// OnInit left and runs CheckDatabaseExist and both write tests on each render.
        /// </summary>
        private void _Render(HtmlTextWriter objTextWriter)
        {

            try
            {
                StringBuilder _Builder = ZZGeneral.ReadStream(APP_PATH + "system\\templates\\Install.tpl");

                TmplManager _TmplManager = TmplManager.FromString(_Builder.ToString());

                _TmplManager.SetValue("lnk_Path", lnk_Path);

                // Reads the static language before it is updated further down, so LOGON_LANG
                // carries the value from an earlier render (eng at first), while lnk_LOGON_LANG
                // below carries this request's value.
                _TmplManager.SetValue("LOGON_LANG", lnk_LOGON_LANG);
                _TmplManager.SetValue("ZZLOGON_SSD", _ZZLOGON_SSD);

                _TmplManager.SetValue("schema_script", _schema_script);
                _TmplManager.SetValue("data_script", _data_script);

                if (File.Exists(APP_PATH + _schema_script))
                {
                    _TmplManager.SetValue("schema_script_avaliable", "Yes");
                }
                else
                {
                    _TmplManager.SetValue("schema_script_avaliable", "No");
                }

                if (File.Exists(APP_PATH + _data_script))
                {
                    _TmplManager.SetValue("data_script_avaliable", "Yes");
                }
                else
                {
                    _TmplManager.SetValue("data_script_avaliable", "No");
                }



                _TmplManager.SetValue("setting_file", setting_file);
                _TmplManager.SetValue("temporary_directory", temporary_directory);




                // The runtime version is shown, and a major version of 4 or more counts as
                // supported, e.g. 4.0.30319 gives Yes.
                _TmplManager.SetValue("asp_net_version", System.Environment.Version);

                if (System.Environment.Version.Major >= 4)
                {
                    _TmplManager.SetValue("asp_net_support", "Yes");
                }
                else
                {
                    _TmplManager.SetValue("asp_net_support", "No");
                }

                if (CheckDatabaseExist())
                {
                    _TmplManager.SetValue("database_exist", "Yes");
                }
                else
                {
                    _TmplManager.SetValue("database_exist", "No");
                }



                if (Diagnostics_Setting())
                {
                    _TmplManager.SetValue("setting_writeable", "Yes");
                }
                else
                {
                    _TmplManager.SetValue("setting_writeable", "No");
                }

                if (Diagnostics_Temporary())
                {
                    _TmplManager.SetValue("temporary_writeable", "Yes");
                }
                else
                {
                    _TmplManager.SetValue("temporary_writeable", "No");
                }


                // On any next press the two admin passwords are checked, and a mismatch or an
                // empty password sends the page back to databasesetting whatever step OnInit
                // chose. The empty check runs second, so with an empty first password and x as the
                // second, the message ends as please input password.
                if (lnk_Next_Step != "")
                {

                    if (_VContexts.getValue("lnk_admin_password") != _VContexts.getValue("lnk_admin_password2"))
                    {
                        databasesetting_message = "password not match";
                        lnk_Wizard_Step = "databasesetting";
                    }

                    if (_VContexts.getValue("lnk_admin_password") == "")
                    {
                        databasesetting_message = "please input password";
                        lnk_Wizard_Step = "databasesetting";
                    }
                }

                // Saved after the password check, so setting.tmp holds this request's values,
                // including the defaults from DefaultSetting.
                WriteTemporarySetting();

                _TmplManager.SetValue("lnk_Wizard_Step", lnk_Wizard_Step);

                _TmplManager.SetValue("lnk_database_host", _VContexts.getValue("lnk_database_host"));
                _TmplManager.SetValue("lnk_database_name", _VContexts.getValue("lnk_database_name"));
                _TmplManager.SetValue("lnk_database_username", _VContexts.getValue("lnk_database_username"));
                _TmplManager.SetValue("lnk_database_password", _VContexts.getValue("lnk_database_password"));


                _TmplManager.SetValue("lnk_admin_user", _VContexts.getValue("lnk_admin_user"));
                _TmplManager.SetValue("lnk_admin_password", _VContexts.getValue("lnk_admin_password"));
                _TmplManager.SetValue("lnk_admin_password2", _VContexts.getValue("lnk_admin_password2"));

                _TmplManager.SetValue("databasesetting_message", databasesetting_message);

                _TmplManager.SetValue("lnk_LOGON_LANG", _VContexts.getValue("lnk_LOGON_LANG"));

                _TmplManager.SetValue("SQL_OK", SQL_OK);
                _TmplManager.SetValue("SQL_ERROR", SQL_ERROR);


                // Set just before the template runs, because Captions is static and reads these
                // fields rather than the instance.
                lnk_APP_PATH = APP_PATH;
                lnk_LOGON_LANG = _VContexts.getValue("lnk_LOGON_LANG");

                // getCaption calls inside the template go to Captions with their arguments.
                _TmplManager.Functions.Add("getCaption", new TmplFunction(Captions));

                String RenderContent = _TmplManager.Process();
                objTextWriter.Write(RenderContent);
            }
            catch (Exception _Exception)
            {
                // A failing template read or run is logged, and the page output is skipped.
                String eMessage = "<HR>Message=[" + _Exception.Message + "]"
                    + "<HR>Source=[" + _Exception.Source + "]"
                    + "<HR>StackTrace=[" + _Exception.StackTrace + "]"
                    + "<HR>TargetSite=[" + _Exception.TargetSite + "]";

                ZZTrace.Error(ZFILE_NAME, eMessage);
            }
            finally
            {


            }
        }









    }
}
