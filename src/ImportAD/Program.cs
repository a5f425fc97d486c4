/*
 * Console entry point for the import. Main parses and validates the switches, copies them into
 * static settings on Admin, AM, AD and Db, checks the database version and tests the LDAP path. It
 * then seeds the known-domain trust lookup and dispatches on the class of the starting AD object.
 * Containers, OUs and the domain root are walked recursively by ProcessObjectsInFolder, which
 * hands users, groups, computers and OUs to Admin and/or AM. A finally block runs Admin's
 * post-processing even when the import throws. The console helpers share ShowProgress and
 * nLastRetStrLen so that progress lines overwrite each other in place, and the exit code is 0 on
 * success and 1 on any error.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Globalization;
using System.Data.SqlClient;
using Mimerex.ImportAD.Util;

namespace Mimerex.ImportAD
{
    static class Program
    {
        /// <summary>
        /// This field shares its name with the CmdLine type and is built by the static initializer,
        /// so all switches are registered before Main calls Parse.
        /// </summary>
        static CmdLine CmdLine = new CmdLine();
        static bool ShowProgress = false;
        /// <summary>
        /// Holds the length of the last string written by WriteRetreat, so the next in-place line
        /// can be padded over it. WriteRetreatFinish sets it back to 0.
        /// </summary>
        static int nLastRetStrLen = 0;
        /// <summary>
        /// Read by ShowWaitMsg. It is set only after a successful Parse, so parse errors never
        /// pause, even when /wait was typed.
        /// </summary>
        static bool WaitAtEnd = false;

        /// <summary>
        /// /conn takes priority. Otherwise both /server and /db are required and a Windows
        /// integrated-security string is built, e.g. /server s /db m gives "Data Source=s;Initial
        /// Catalog=m;Integrated Security=True". With neither, the result is null.
        /// </summary>
        public static string ConnectionString
        {
            get
            {
                if (CmdLine[CmdParam.Conn].IsPresent)
                {
                    return CmdLine[CmdParam.Conn].Value;
                }
                else if (CmdLine[CmdParam.Server].IsPresent && CmdLine[CmdParam.Db].IsPresent)
                {
                    SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                    builder.DataSource = CmdLine[CmdParam.Server].Value;
                    builder.InitialCatalog = CmdLine[CmdParam.Db].Value;
                    builder.IntegratedSecurity = true;
                    return builder.ToString();
                }
                return null;
            }
        }

        /// <summary>
        /// Set to false by /noportraits in Main.
        /// </summary>
        public static bool ImportPortraits = true;

        #region logging
        static string LogFile;

        static string AppVersion
        {
            get
            {
                System.Version vers = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
                return String.Format("{0}.{1}.{2}", vers.Major, vers.Minor, vers.Build);
            }
        }

        static void ShowHelp()
        {
            Console.WriteLine(@"
Syntax:
-------
ImportAD.exe /adpath <LDAP path> 
  [/conn <connection string> | /server <name> /db <name>] 
  [/users <options> | /objects <options>]
  [/usermap Target=Property ...] [/progress] [/wait] [/help] [/log <logfile>]
  [/login] [/pswd]

Parameters:
-----------
  /adpath <LDAP path>  - LDAP path, from which import starts
  /conn <conn>         - MIMEREX database connection string (see notes)
  /server <name>       - SQL server name with MIMEREX databse
  /db <name>           - MIMEREX database name on SQL server
  /users <options>     - import users and groups to Admin, option:
    remove               = remove users not found in AD
    outsidegroups        = import groups laying outside imported OU (see notes)
  /objects <options>   - import users, computers, OU to AM as objects
    users                = import users
    computers            = import computers
    ou                   = import organization units
    flat                 = import only selected path (don't go to sub-OU's)
  /usermap Target=Property - maps LDAP Property to database column (Target)
  /login               - user login
  /pswd                - user password
  /progress            - Show progress during import process
  /wait                - Wait for keypress at program end
  /help                - Show this help
  /log <logfile>       - Create logfile
  /noportraits         - Do not import portraits to DB
    
Notes: 
-----
You can use ""/conn"" switch and specify exact SqlConection string, or just use
simple ""/server"" and ""/db"" switches with correct SQL server and database 
name.

If you use ""outsidegroups"" option and LDAP path head to OU, program include all
groups laying outside imported OU, which are members of groups inside imported
OU.

Sample usage:
-------------
1) ImportAD /adpath ""LDAP://CN=mygroup,DC=my,DC=domain"" 
   /server ""server\sql2005"" /db mimerex /users remove
2) ImportAD.exe /adpath ""LDAP://CN=mygroup,DC=my,DC=domain"" 
   /conn ""Data Source=server;Initial Catalog=mimerex;Integrated Security=True""
   /users remove
3) ImportAD.exe /adpath ""LDAP://CN=mygroup,DC=my,DC=domain"" 
   /server server /db mimerex /users /usermap ""Company='MIMEREX'"" 
   /usermap ""Company=AD.c""
4) ImportAD.exe /adpath ""LDAP://OU=myou,DC=my,DC=domain"" 
   /server server /db mimerex /users remove,outsidegroups
5) ImportAD.exe /adpath ""LDAP://OU=myou,DC=my,DC=domain"" 
   /server server /db mimerex /users remove,outsidegroups
   /objects users,computers,ou /wait
");
            // ShowHelp ends with the wait prompt, so a help or error screen pauses when /wait was
            // parsed.
            ShowWaitMsg();
        }

        static void ShowBanner()
        {
            string sVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            sVersion = sVersion.Substring(0, sVersion.LastIndexOf("."));

            Console.WriteLine(@"MIMEREX AD import v{0}
Copyright (c) 2017 MIMEREX, spol. s r.o.
", sVersion);
        }

        static void ShowWaitMsg()
        {
            if (WaitAtEnd)
            {
                Console.WriteLine();
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
            }
        }

        static void WriteRedLine(string str)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(str);
            Console.ResetColor();
        }

        public static void WriteYellowLine(string str)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(str);
            Console.ResetColor();
        }

        static void WriteGreenLine(string str)
        {
            Console.ForegroundColor = ConsoleColor.DarkGreen;
            Console.WriteLine(str);
            Console.ResetColor();
        }

        static void WriteProgressLine(string str)
        {
            if (ShowProgress)
            {
                Console.WriteLine(str);
            }
        }

        static void WriteProgressLine(string str, ConsoleColor col)
        {
            if (ShowProgress)
            {
                // Restores the colour that was in use before, rather than resetting to the console
                // default.
                ConsoleColor orgcol = Console.ForegroundColor;
                Console.ForegroundColor = col;
                Console.WriteLine(str);
                Console.ForegroundColor = orgcol;
            }
        }

        static void WriteProgress(string str)
        {
            if (ShowProgress)
            {
                Console.Write(str);
            }
        }

        // writes line and goes to it's beginning
        public static void WriteRetreat(string str)
        {
            if (ShowProgress)
            {
                // Pads to the previous string's length and ends with a carriage return, so the
                // next write starts over this one. For example, "  User: Bo" after "  User:
                // Alexander" gets 7 trailing spaces that erase "xander".
                Console.Write(str.PadRight(nLastRetStrLen) + "\r");
                // Stores the unpadded length, which is the span the next retreat line must cover.
                nLastRetStrLen = str.Length;
            }
        }

        // goes on line, rewrites retreated string
        static void WriteRetreatFinish(string str, ConsoleColor col)
        {
            if (ShowProgress)
            {
                ConsoleColor orgcol = Console.ForegroundColor;
                string newstr;
                // Uses the same padding as WriteRetreat, so the final text, e.g. "done", fully
                // covers the last progress line before WriteLine moves to a new line.
                if (str.Length < nLastRetStrLen)
                {
                    newstr = str + new string(' ', nLastRetStrLen - str.Length);
                }
                else
                {
                    newstr = str;
                }

                Console.ForegroundColor = col;
                Console.WriteLine(newstr);
                Console.ForegroundColor = orgcol;

                // Reset so that the first WriteRetreat after a finished line does no extra
                // padding.
                nLastRetStrLen = 0;
            }
        }

        public static string TrimStringToDisplay(string str)
        {
            // Caps displayed names at 75 characters: a name of 80 characters becomes its first 72
            // plus "...", which is 75 in total.
            if (str.Length > 75)
            {
                return str.Substring(0, 72) + "...";
            }
            return str;
        }

        static void WriteError(string str)
        {
            WriteRedLine(str);
        }

        public static void Log(string text, params object[] args)
        {
            Log(String.Format(text, args));
        }

        public static void Log(string text)
        {
            // Returns before the stack walk when no log file is set, so logging costs almost
            // nothing without /log. Calls made before Main assigns LogFile are dropped.
            if ((LogFile == null) || (LogFile.Length == 0))
                return;


            // Skips every frame whose method is named Log, including the Log wrappers in other
            // classes, so the first remaining frame names the real caller, e.g.
            // "KnownDomain.FindTrustedDomainsInAd" once the namespace prefix is removed.
            StackTrace stackTrace = new StackTrace();
            string source = "";
            foreach (StackFrame sf in stackTrace.GetFrames())
            {
                if (sf.GetMethod().Name != "Log")
                {
                    source = String.Format("{0}.{1}",
                        sf.GetMethod().DeclaringType.ToString().Replace("Mimerex.ImportAD.", ""),
                        sf.GetMethod().Name);
                    break;
                }
            }

            // Overrides the full date-time pattern so that the "F" format below prints timestamps
            // like 2020-01-31 14:05:09.
            DateTimeFormatInfo dtf = new DateTimeFormatInfo();
            dtf.FullDateTimePattern = "yyyy-MM-dd HH:mm:ss";

            try
            {
                // Opens, appends to and closes the file for each line. Any I/O error is swallowed,
                // so a log problem never stops the import.
                System.IO.File.AppendAllText(LogFile, String.Format("[{0}]-[{1}]: {2}\r\n",
                    DateTime.Now.ToString("F", dtf), 
                    source,
                    text));
            }
            catch (Exception) { }
        }
        #endregion

        /// <summary>
        /// Visits the direct children of de. Each OU and container is walked recursively. Unlisted
        /// classes fall through the switch and are ignored.
        /// </summary>
        static void ProcessObjectsInFolder(AdObject de)
        {
            Log(String.Format("Started at: {0}", de.Path));

            foreach (DirectoryEntry child in de.Children)
            {
                using AdObject childaod = new AdObject(child.Path, AD.UserName, AD.UserPswd);
                // Only the child's Path is needed. The child is rebound as an AdObject with AD's
                // stored credentials and disposed right away, while childaod lives until the end
                // of the iteration, after any recursion into it.
                child.Dispose();
                string strCN = childaod.Properties["name"].Value.ToString();
                AdObject.AdClass ch_class = childaod.Class;
                switch (ch_class)
                {
                    case AdObject.AdClass.User:
                        {
                            // A single progress line covers the user even when both Admin and AM
                            // process it.
                            if (Admin.ImportEnabled || AM.ImportUsers)
                            {
                                WriteRetreat(String.Format("  User: {0}", TrimStringToDisplay(strCN)));
                                Log(String.Format("User: {0}", strCN));
                            }

                            if (Admin.ImportEnabled)
                                Admin.ProcessUser(childaod);
                            if (AM.ImportUsers)
                                AM.ProcessUser(childaod);

                            break;
                        }
                    case AdObject.AdClass.Group:
                        {
                            // Groups are always logged but processed only by Admin. AM has no
                            // group handling here.
                            Log(String.Format("group: {0}", strCN));
                            if (Admin.ImportEnabled)
                            {
                                WriteRetreat(String.Format("  Group: {0}", TrimStringToDisplay(strCN)));
                                Admin.ProcessGroup(childaod);
                            }

                            break;
                        }
                    case AdObject.AdClass.OrganizationalUnit:
                        {
                            Log(String.Format("organizationalunit: {0}", strCN));
                            WriteRetreat(String.Format("  Org. unit: {0}", TrimStringToDisplay(strCN)));
                            // The OU goes to AM only when enabled, but its children are walked
                            // either way.
                            if (AM.ImportOu)
                            {
                                AM.ProcessOU(childaod);
                            }
                            ProcessObjectsInFolder(childaod);
                            break;
                        }
                    case AdObject.AdClass.Computer:
                        {
                            if (AM.ImportComputers)
                            {
                                Log(String.Format("computer: {0}", strCN));
                                WriteRetreat(String.Format("  Computer: {0}", TrimStringToDisplay(strCN)));
                                AM.ProcessComputer(childaod);
                            }
                            break;
                        }
                    // Containers are never imported themselves; they are only walked for their
                    // children.
                    case AdObject.AdClass.Container:
                        {
                            Log(String.Format("container: {0}", strCN));
                            WriteRetreat(String.Format("  Container: {0}", TrimStringToDisplay(strCN)));
                            ProcessObjectsInFolder(childaod);
                            break;
                        }
                }
            }

            Log("Return");
        }

        static int Main(string[] args)
        {
            ShowBanner();

            // --- command line parsing ---
            try
            {
                // A parse failure prints the exception message and help, then exits 1.
                CmdLine.Parse(args);
            }
            catch (Exception ex)
            {
                WriteError(ex.Message);
                ShowHelp();
                return 1;
            }

            // Read right after parsing so that the help screen below already honours /wait.
            ImportPortraits = !CmdLine[CmdParam.NoPortraits].IsPresent;
            WaitAtEnd = CmdLine[CmdParam.Wait].IsPresent;

            // check params
            if (CmdLine[CmdParam.Help].IsPresent)
            {
                ShowHelp();
                return 0;
            }

            // check required parameters are present
            CmdParam[] cmdparams_once = { CmdParam.AdPath, CmdParam.Conn, CmdParam.Users };
            // Checks the required switches. /conn may be replaced by /server plus /db, and /users
            // by /objects. For example, "/adpath X /server s /db m /objects users" passes.
            foreach (var cmdparam in cmdparams_once)
            {
                if (!CmdLine[cmdparam].IsPresent)
                // if /conn not present, but /server and /db is, it's ok as well
                {
                    bool server_and_db_present_too = ((cmdparam == CmdParam.Conn) && CmdLine[CmdParam.Server].IsPresent && CmdLine[CmdParam.Db].IsPresent);
                    bool empty_users_optional = ((cmdparam == CmdParam.Users) && CmdLine[CmdParam.Objects].IsPresent);
                    if (!server_and_db_present_too &&   // check /connections
                        !empty_users_optional)
                    {
                        WriteError(String.Format("Error: Missing parameter '{0}'", CmdLine[cmdparam].Name));
                        ShowHelp();
                        return 1;
                    }
                }
            }
            // check parameter without value
            CmdParam[] cmdparams_mustvalue = { CmdParam.Db, CmdParam.AdPath, CmdParam.Server, CmdParam.Conn, CmdParam.Log, CmdParam.Login, CmdParam.Pswd, CmdParam.ObjectParentId };
            // Rejects a switch that is present but has a null Value, e.g. a trailing "/db" with
            // nothing after it.
            foreach (var cmdparam in cmdparams_mustvalue)
            {
                if (CmdLine[cmdparam].IsPresent && CmdLine[cmdparam].Value == null)
                {
                    WriteError(String.Format("Error: Parameter '{0}' needs value", CmdLine[cmdparam].Name));
                    ShowHelp();
                    return 1;
                }
            }
            // process Admin options
            if (CmdLine[CmdParam.Users].IsPresent)
            {
                // /users with no options still turns on the Admin import, with removal and outside
                // groups left off.
                Admin.ImportEnabled = true;
                string options = CmdLine[CmdParam.Users].Value;
                if ((options != null) && (options.Length > 0))
                {
                    // The split does no trimming, so "remove, outsidegroups" yields "
                    // outsidegroups" and stops with an unknown-option error. A trailing comma
                    // yields an empty option, which fails the same way.
                    foreach (string option in options.Split(','))
                    {
                        switch (option)
                        {
                            case "remove":
                                {
                                    Admin.RemoveUsers = true;
                                    break;
                                }
                            case "outsidegroups":
                                {
                                    Admin.IncludeOutsideGroups = true;
                                    break;
                                }
                            default:
                                {
                                    WriteError(String.Format("Error: Unknown option '{0}' in parameter '{1}'",
                                        option, CmdLine[CmdParam.Users].Name));
                                    ShowHelp();
                                    return 1;
                                }
                        }
                    }
                }
            }

            // process Asset Management options
            if (CmdLine[CmdParam.Objects].IsPresent)
            {
                // Each option sets one AM flag. An unknown option exits 1.
                string options = CmdLine[CmdParam.Objects].Value;
                if ((options != null) && (options.Length > 0))
                {
                    foreach (string option in options.Split(','))
                    {
                        switch (option)
                        {
                            case "users":
                                {
                                    AM.ImportUsers = true;
                                    break;
                                }
                            case "computers":
                                {
                                    AM.ImportComputers = true;
                                    break;
                                }
                            case "ou":
                                {
                                    AM.ImportOu = true;
                                    break;
                                }
                            case "flat":
                                {
                                    AM.FlatImport = true;
                                    break;
                                }
                            default:
                                {
                                    WriteError(String.Format("Error: Unknown option '{0}' in parameter '{1}'",
                                        option, CmdLine[CmdParam.Objects].Name));
                                    ShowHelp();
                                    return 1;
                                }
                        }
                    }
                }
                // "flat" alone, or /objects with no value, leaves all three kinds off and is
                // rejected here.
                if (!AM.ImportUsers && !AM.ImportComputers && !AM.ImportOu)
                {
                    WriteError(String.Format("Error: Specify at least one option in parameter '{0}':\n users\n computers\n ou",
                        CmdLine[CmdParam.Objects].Name));
                    ShowHelp();
                    return 1;
                }
            }

            // Final guard for when neither import kind ends up enabled.
            if (!Admin.ImportEnabled && !AM.ImportEnabled)
            {
                WriteError("Error: No 'users' or 'objects' parameter present.");
                ShowHelp();
                return 1;
            }

            // Set only after validation, so progress-style output before this point is never
            // shown.
            ShowProgress = CmdLine[CmdParam.Progress].IsPresent;

            if (CmdLine[CmdParam.ObjectParentId].IsPresent)
            {
                int nNodeId = 0;
                // A non-numeric /objectparentid is silently ignored and AM.ParentNodeId keeps its
                // current value.
                if (int.TryParse(CmdLine[CmdParam.ObjectParentId].Value, out nNodeId))
                {
                    AM.ParentNodeId = nNodeId;
                }
            }

            // Logging starts here. When /log is absent this is null and Log stays a no-op.
            LogFile = CmdLine[CmdParam.Log].Value;
            Program.Log("App v.{0} started.", AppVersion);

            // Without /progress, this single notice is the only output until the result line.
            if (!ShowProgress)
            {
                Console.WriteLine("Importing objects from AD. It can take several minutes, please wait...");
            }

            // --- import ---
            string strLdapPath = CmdLine[CmdParam.AdPath].Value;
            Log(String.Format("AdPath: {0}", strLdapPath));
            try
            {
                // The earlier checks ensure /conn or /server with /db, so ConnectionString is not
                // null here. It is set before any other Db call.
                Db.ConString = ConnectionString;
                // User-map targets are checked only when map overrides were given. A failure is
                // thrown into the outer catch, which prints it and exits 1.
                if (CmdLine.MapCmdLineParameter.OverrideMap.Count > 0)
                {
                    if (!CmdLine[CmdParam.UserMap].CheckValues())
                    {
                        throw new Exception("Target can be one of the following values: Company, PersonalNumber or custom item in @tPersonCust.Item format");
                    }
                }
                String error;
                // A version mismatch prints Db's message and exits 1 without the /wait pause.
                if (!Db.IsCorrectDatabaseVersion(out error))
                {
                    WriteRedLine(error);
                    return 1;
                }
                // Runs only after the version check has passed.
                Db.FillPropertyMap();

                // Each value is null when its switch is absent. These are the credentials used for
                // every AdObject that Program creates.
                AD.UserName = CmdLine[CmdParam.Login].IsPresent ? CmdLine[CmdParam.Login].Value : null;
                AD.UserPswd = CmdLine[CmdParam.Pswd].IsPresent ? CmdLine[CmdParam.Pswd].Value : null;
                AD.DateTimeFormat = CmdLine[CmdParam.DateTimeFormat].IsPresent ? CmdLine[CmdParam.DateTimeFormat].Value : null;

                // The starting object stays open for the whole import and is disposed when this
                // block exits.
                using (AdObject de = new AdObject(strLdapPath, AD.UserName, AD.UserPswd))
                {
                    // test LDAP path
                    Log("Testing AD path");
                    try
                    {
                        WriteProgressLine("Contacting AD controller...");
                        // Reading cn and distinguishedName is the connectivity test: any exception
                        // is reported as a bad path, an unreachable server or no access, and ends
                        // the run with 1. The cn value itself is unused.
                        object cn = de.Properties["cn"].Value;
                        string dn = de.Properties["distinguishedName"].Value.ToString();
                        Log("DN: {0}", dn);
                    }
                    catch (Exception x)
                    {
                        WriteYellowLine("Error:\r\n------");
                        WriteRedLine(String.Format("\"{0}\" - is not a valid LDAP path or server not responding or you have no access.",
                            strLdapPath));
                        WriteYellowLine("\r\nDetail:\r\n-------");
                        WriteRedLine(x.ToString());
                        Log(String.Format("Testing AD path ends with exception:\r\n{0}", x.ToString()));
                        ShowWaitMsg();
                        return 1;
                    }

                    // init KnownDomains
                    KnownDomains.Init(strLdapPath, AD.UserName, AD.UserPswd);

                    // if we are importing only one OU (flat import), we start with the sink level of the selected path
                    if (AM.FlatImport)
                    {
                        // For a flat import, the sink level of the selected path is recorded
                        // before any object is processed.
                        AM.InitialSinkLevel = AD.GetSinkLevel(de);
                    }

                    try
                    {
                        // Container and OU share one branch. Any other class, such as the domain
                        // root, falls to the default branch, which imports the whole tree.
                        switch (de.Class)
                        {
                            case AdObject.AdClass.Group:
                                {
                                    WriteProgressLine("> Group selected");
                                    Log(String.Format("Group '{0}' selected", de.Properties["cn"].Value.ToString()));

                                    AD.SelectedPathType = AD.ImportType.Group;
                                    // AM is not applied to a selected group. If Admin is off, the
                                    // method returns 0; the finally block still runs but does
                                    // nothing, because it is gated on Admin.
                                    if (AM.ImportEnabled)
                                    {
                                        WriteYellowLine("Warning: Group selected - no objects will be imported to Asset Management.");
                                    }
                                    if (!Admin.ImportEnabled)
                                    {
                                        ShowWaitMsg();
                                        return 0;
                                    }

                                    WriteProgress("> Processing group:\n  ");
                                    Admin.ProcessGroup(de);
                                    WriteRetreatFinish("done", ConsoleColor.DarkGreen);
                                    // Removal runs only after the whole group has been processed.
                                    if (Admin.RemoveUsers)
                                    {
                                        WriteProgress("> Removing old users...");
                                        Admin.RemoveOldUsers();
                                        WriteProgressLine("done", ConsoleColor.DarkGreen);
                                    }
                                    break;
                                }
                            case AdObject.AdClass.Container:
                            case AdObject.AdClass.OrganizationalUnit:
                                {
                                    Log("OU selected...");
                                    AD.SelectedPathType = AD.ImportType.Ou;
                                    WriteProgressLine("> OrganizationalUnit selected");
                                    // Without outsidegroups, Admin gets the starting OU path
                                    // before any child is processed.
                                    if (!Admin.IncludeOutsideGroups)
                                    {
                                        Admin.SetStartingOuPath(de);
                                    }
                                    WriteProgress("> Processing objects:\n");
                                    ProcessObjectsInFolder(de);
                                    WriteRetreatFinish("done", ConsoleColor.DarkGreen);
                                    if (Admin.RemoveUsers)
                                    {
                                        WriteProgress("> Removing old users...");
                                        Admin.RemoveOldUsers();
                                        WriteProgressLine("done", ConsoleColor.DarkGreen);
                                    }
                                    break;
                                }
                            case AdObject.AdClass.User:
                                {
                                    string user = de.Properties["cn"].Value.ToString();
                                    Log(String.Format("User '{0}' selected", user));

                                    AD.SelectedPathType = AD.ImportType.User;
                                    WriteProgress(String.Format("> Processing user '{0}'...", user));
                                    // Removal is never run for a single user or computer, so
                                    // /users remove only produces this warning.
                                    if (Admin.RemoveUsers)
                                    {
                                        WriteYellowLine("Warning: \"Remove\" parameter will work only for DC root, group, container and organizational unit.");
                                    }
                                    if (Admin.ImportEnabled)
                                    {
                                        Admin.ProcessUser(de);
                                    }
                                    // AM processes the user only when "users" was among the
                                    // /objects options.
                                    if (AM.ImportEnabled && AM.ImportUsers)
                                    {
                                        AM.ProcessUser(de);
                                    }
                                    WriteRetreatFinish("done", ConsoleColor.DarkGreen);
                                    break;
                                }
                            case AdObject.AdClass.Computer:
                                {
                                    string computer = de.Properties["cn"].Value.ToString();
                                    Log(String.Format("Computer '{0}' selected", computer));

                                    AD.SelectedPathType = AD.ImportType.Computer;
                                    WriteProgress(String.Format("> Processing computer '{0}'...", computer));
                                    if (Admin.RemoveUsers)
                                    {
                                        WriteYellowLine("Warning: \"Remove\" parameter will work only for DC root, group, container and organizational unit.");
                                    }
                                    // A computer is handled only by AM. Admin import does nothing
                                    // with it.
                                    if (AM.ImportEnabled && AM.ImportComputers)
                                    {
                                        AM.ProcessComputer(de);
                                    }
                                    WriteRetreatFinish("done", ConsoleColor.DarkGreen);
                                    break;
                                }
                            default:
                                {
                                    // The same walk as for an OU, but without SetStartingOuPath
                                    // and recorded as a DC import.
                                    Log("Whole DC selected...");
                                    AD.SelectedPathType = AD.ImportType.Dc;
                                    WriteProgress("> Processing objects:\n  ");
                                    ProcessObjectsInFolder(de);
                                    WriteRetreatFinish("done", ConsoleColor.DarkGreen);
                                    if (Admin.RemoveUsers)
                                    {
                                        WriteProgress("> Removing old users...");
                                        Admin.RemoveOldUsers();
                                        WriteProgressLine("done", ConsoleColor.DarkGreen);
                                    }
                                    break;
                                }
                        }
                    }
                    finally
                    {
                        // Runs after the switch ends, whether it succeeded or threw, in a fixed
                        // order: registered-users group, group-in-group membership, managers, then
                        // the rights cache. After an exception these steps run and the exception
                        // then reaches the outer catch. An exception thrown inside this block
                        // replaces the original one.
                        if (Admin.ImportEnabled)
                        {
                            WriteProgress("> Adding users to \"Everyone\" group...");
                            Db.AddAllUsersToRegisteredUsersGroup();
                            WriteProgressLine("done", ConsoleColor.DarkGreen);

                            WriteProgress("> Updating groups in groups membership...");
                            Db.UpdateGroupInGroupMembership();
                            WriteProgressLine("done", ConsoleColor.DarkGreen);

                            WriteProgress("> Setting user managers...");
                            Admin.UpdateManagers();
                            WriteProgressLine("done", ConsoleColor.DarkGreen);

                            // The rights-cache update is the last step and has no progress text.
                            Db.UpdateSectionsRightsCache();
                        }
                    }
                }
            }
            catch (Exception x)
            {
                // Every exception from the try block ends here: the full exception text is printed
                // and logged, the /wait pause is honoured, and the exit code is 1.
                WriteError(x.ToString());
                Log(String.Format("Exception:\r\n{0}", x.ToString()));
                ShowWaitMsg();
                return 1;
            }

            // Reached only when the import and its post-processing finished without an exception.
            WriteGreenLine("\r\nImport was finished successfully");

            Log("App. exiting...");
            ShowWaitMsg();
            return 0;
        }
    }
}
