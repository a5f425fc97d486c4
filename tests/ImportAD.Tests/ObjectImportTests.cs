/*
 * Runs the import with /objects against fresh databases and checks the node, ancestry, property
 * and log rows it writes, and that a second run reuses the same nodes. Other tests call Db and AM
 * directly. InProcess.Init sets up the sample directory and one database once per process, so
 * those tests see each other's rows and must restore any static setting they change
 * (AD.DateTimeFormat, AM.FlatImport, AM.InitialSinkLevel) in finally. The helpers read results
 * with plain SQL.
 */
using System.Text.RegularExpressions;
using Mimerex.ImportAD;
using Xunit;

namespace ImportAD.Tests
{
    /// <summary>
    /// /objects (asset nodes and their properties) and /log, /progress, and the node
    /// rules they rest on: GUID before name, property conversions, the flat depth limit.
    /// </summary>
    [Collection("Directory")]
    public class ObjectImportTests
    {
        const string Root = "LDAP://DC=corp,DC=local";

        // Each node as name/class/parent name, in creation order.
        static string Nodes(string db) => string.Join(" ", Database.Query(db,
            "SELECT CONCAT(n.txtName, '/', n.lintClassId, '/', IFNULL(p.txtName, '')) FROM tblNode n LEFT JOIN tblNode p ON p.intNodeId = n.lintParentId ORDER BY n.intNodeId")
            .Select(r => r[0]));

        /// <summary>
        /// Reads the first matching row, so a missing property row throws instead of returning an
        /// empty value.
        /// </summary>
        static string Prop(string db, int node, string kind) => Database.Query(db,
            "SELECT p.txtValue FROM tblProperty p JOIN tblKind k ON k.intKindId = p.lintKindId WHERE p.lintNodeId = @p0 AND k.txtName = @p1", node, kind)[0][0].ToString();

        static long Count(string db, string sql, params object[] args) => (long)Database.Query(db, sql, args)[0][0];

        [Fact]
        public void ObjectsBecomeNodesInTheirOusWithPropertiesAndASecondRunMatchesThem()
        {
            string conn = Database.Fresh("objects");
            // /datetimeformat ddMMyyyy lets the Hire date text 05032021 be read as a date. Without
            // it the property stays empty, as the in-process property test shows.
            string[] args = { "/adpath", Root, "/conn", conn, "/objects", "users,computers,ou", "/datetimeformat", "ddMMyyyy" };
            var (code, output) = Run.ImportAD(null, args);
            Assert.Equal(0, code);
            Assert.Contains("Import was finished successfully", output);
            // The import folder is created; disabled Eva Horvath and SALES-PC02 are not.
            const string nodes = "AD import/34/ Administrator/7/AD import John Smith/7/AD import SRV01/5/AD import Sales/30/AD import "
                + "Ann Lee/7/Sales Peter Novak/7/Sales SALES-PC01/5/Sales Europe/30/Sales";
            // Rows are in creation order. The import folder has no parent, and the objects outside
            // an OU (Administrator, John Smith, SRV01) sit under it together with the Sales OU.
            // Ann Lee, Peter Novak, SALES-PC01 and Europe sit under Sales.
            Assert.Equal(nodes, Nodes("objects"));
            // tblNodeParent holds a node's ancestors and the node itself, so Ann Lee's rows name
            // AD import, Sales and Ann Lee.
            Assert.Equal("AD import,Sales,Ann Lee", Database.Query("objects", @"SELECT GROUP_CONCAT(a.txtName ORDER BY a.intNodeId) FROM tblNodeParent np
                JOIN tblNode n ON n.intNodeId = np.lintNodeId JOIN tblNode a ON a.intNodeId = np.lintParentNodeId WHERE n.txtName = 'Ann Lee'")[0][0]);
            // Node ids follow creation order: AD import is 1, Administrator 2, John Smith 3, SRV01
            // 4 and Sales 5, so Ann Lee is node 6.
            Assert.Equal("05. 03. 2021", Prop("objects", 6, "Hire date"));
            // The first import writes exactly one log row for the change from empty to the new
            // value.
            Assert.Equal(1, Count("objects", "SELECT COUNT(*) FROM tblLog WHERE lintNodeId = 6 AND txtLog = @p0", "Property 'Hire date' changed from '' to '05. 03. 2021'"));

            (code, _) = Run.ImportAD(null, args);
            Assert.Equal(0, code);
            Assert.Equal(nodes, Nodes("objects"));
        }

        [Fact]
        public void AComputerPathAloneGoesUnderObjectParentId()
        {
            string conn = Database.Fresh("objects_computer");
            // Node 500 is a folder with its own self row in tblNodeParent, which lets it serve as
            // /objectparentid.
            Database.Query("objects_computer", "INSERT INTO tblNode (intNodeId, lintClassId, txtName) VALUES (500, 30, 'Assets'); INSERT INTO tblNodeParent VALUES (500, 500)");
            var (code, output) = Run.ImportAD(null, "/adpath", "LDAP://CN=SRV01,CN=Computers,DC=corp,DC=local", "/conn", conn,
                "/objects", "computers", "/objectparentid", "500");
            Assert.Equal(0, code);
            Assert.Contains("Import was finished successfully", output);
            // With a single computer as /adpath, no import folder is created, and SRV01 becomes
            // node 501 directly under Assets.
            Assert.Equal("Assets/30/ SRV01/5/Assets", Nodes("objects_computer"));
            Assert.Equal("SRV01", Prop("objects_computer", 501, "Computer name"));
            Assert.Equal(2, Count("objects_computer", "SELECT COUNT(*) FROM tblNodeParent WHERE lintNodeId = 501 AND lintParentNodeId IN (500, 501)"));
        }

        [Fact]
        public void LogNamesTimeAndCallerAndProgressPrintsTheSteps()
        {
            string conn = Database.Fresh("objects_log");
            // Relative, so that it is not read as a switch; the child runs in this directory.
            string log = $"import_{Guid.NewGuid():N}.log";
            try
            {
                var (code, output) = Run.ImportAD(null, "/adpath", "LDAP://OU=Sales,DC=corp,DC=local", "/conn", conn, "/objects", "users", "/progress", "/log", log);
                Assert.Equal(0, code);
                foreach (string line in new[] { "Contacting AD controller...", "> OrganizationalUnit selected" })
                    Assert.Contains(line + Environment.NewLine, output);
                // Each entry goes back to the line's start, and "done" overwrites the last one.
                Assert.Contains("> Processing objects:" + Environment.NewLine + "  User: Ann Lee\r  User: Peter Novak\r  Org. unit: Europe\r" +
                    "  User: Eva Horvath\rdone" + new string(' ', 15) + Environment.NewLine, output);
                Assert.DoesNotContain("It can take several minutes", output);

                // Only lines starting with '[' are log entries. Each carries a local timestamp and
                // the class.method that wrote it.
                string[] lines = File.ReadAllLines(log).Where(l => l.StartsWith("[")).ToArray();
                var first = Regex.Match(lines[0], @"^\[(\d{4}-\d\d-\d\d \d\d:\d\d:\d\d)\]-\[Program\.Main\]: App v\.\d+\.\d+\.\d+ started\.$");
                Assert.True(first.Success, lines[0]);
                Assert.InRange(DateTime.Parse(first.Groups[1].Value), DateTime.Now.AddMinutes(-5), DateTime.Now);
                Assert.All(lines, l => Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\]-\[\w+\.[\w.]+\]: ", l));
                Assert.Contains(lines, l => l.EndsWith("]-[AM.ProcessUser]: Processing: LDAP://CN=Ann Lee,OU=Sales,DC=corp,DC=local"));
                Assert.Contains(lines, l => l.EndsWith("]-[Db.CreateObject]: Creating object, name: Peter Novak, classId: 7, parentId: 1"));
            }
            finally
            {
                File.Delete(log);
            }
        }

        /// <summary>
        /// Each case gives a class, the property kind its key is stored in, and the key value
        /// expected for the directory object: a DOMAIN\account login, a computer name or the OU's
        /// DN.
        /// </summary>
        [Theory]
        [InlineData(AM.Class.User, "CN=Peter Novak,OU=Sales,DC=corp,DC=local", 1, @"CORP\PNovak")]
        [InlineData(AM.Class.Computer, "CN=SALES-PC01,OU=Sales,DC=corp,DC=local", 2, "Sales-PC01")]
        [InlineData(AM.Class.Folder, "OU=Europe,OU=Sales,DC=corp,DC=local", 3, "OU=Europe,OU=Sales,DC=corp,DC=local")]
        public void NodeFoundByGuidBeforeKeyPropertyAndByKeyOnlyWithoutGuid(AM.Class cls, string dn, int keyKind, string key)
        {
            string db = InProcess.Init();
            var de = new AdObject("LDAP://" + dn, null, null);
            (bool, int) Find()
            {
                int id;
                // The asserts below show the result: (true, id) when matched by key, (false, id)
                // when matched by GUID, and (false, 0) when nothing matched.
                bool byName = cls == AM.Class.User ? Db.FindAmUserId(de, out id) : cls == AM.Class.Computer ? Db.FindAmComputerNodeId(de, out id) : Db.FindAmOuId(de, out id);
                return (byName, id);
            }

            // Created with an empty GUID, then the key property is set by SQL, so only the key can
            // match this node.
            int named = Db.CreateObject(cls, "by key", 0, "");
            Database.Query(db, "UPDATE tblProperty SET txtValue = @p0 WHERE lintNodeId = @p1 AND lintKindId = @p2", key, named, keyKind);
            Assert.Equal((true, named), Find());
            // A node that has another object's GUID is not matched by its key.
            Database.Query(db, "UPDATE tblNode SET txtLDAPGUID = @p0 WHERE intNodeId = @p1", Guid.NewGuid().ToString(), named);
            Assert.Equal((false, 0), Find());
            Database.Query(db, "UPDATE tblNode SET txtLDAPGUID = '' WHERE intNodeId = @p0", named);
            // The GUID is stored in braces and still matches. The key-matched node still exists,
            // yet the GUID match is returned, flagged false.
            int byGuid = Db.CreateObject(cls, "by guid", 0, "{" + de.Guid + "}");
            Assert.Equal((false, byGuid), Find());
        }

        [Fact]
        public void NodePropertiesConvertDatesAndFloatsAndLogOnlyChanges()
        {
            string db = InProcess.Init();
            // AD.DateTimeFormat is static and shared by the in-process tests, so it is saved,
            // cleared and restored in finally.
            string saved = AD.DateTimeFormat;
            AD.DateTimeFormat = null;
            try
            {
                var ann = new AdObject("LDAP://CN=Ann Lee,OU=Sales,DC=corp,DC=local", null, null);
                int node = Db.CreateObject(AM.Class.User, "Ann Lee", 0, ann.Guid.ToString());
                Db.UpdateNodeProps(ann, node, true);
                Assert.Equal(@"CORP\alee", Prop(db, node, "Login"));
                Assert.Equal("15. 01. 2023", Prop(db, node, "Created"));       // whenCreated, a date
                Assert.Equal("01. 03. 2024", Prop(db, node, "Last logon"));    // lastLogonTimestamp, a large integer
                Assert.Equal("01. 01. 1900", Prop(db, node, "Password set"));  // pwdLastSet 0 is 1601, before 1900
                Assert.Equal("", Prop(db, node, "Hire date"));                 // "05032021" needs /datetimeformat
                Assert.Equal("42", Prop(db, node, "Logon count"));             // a float kind
                long logged = Count(db, "SELECT COUNT(*) FROM tblLog WHERE lintNodeId = @p0", node);
                // The node's log count after the first update is kept to compare with the second
                // update.
                Assert.Equal(9, logged);

                // Updating again with the same directory values writes no further log rows.
                Db.UpdateNodeProps(ann, node, false);
                Assert.Equal(logged, Count(db, "SELECT COUNT(*) FROM tblLog WHERE lintNodeId = @p0", node));
            }
            finally
            {
                AD.DateTimeFormat = saved;
            }
        }

        [Fact]
        public void FlatImportTakesOnlyOneLevelBelowTheStartingPath()
        {
            string db = InProcess.Init();
            AdObject Open(string dn) => new AdObject("LDAP://" + dn, null, null);
            var john = Open("CN=John Smith,CN=Users,DC=corp,DC=local");
            var srv = Open("CN=SRV01,CN=Computers,DC=corp,DC=local");
            var sales = Open("OU=Sales,DC=corp,DC=local");
            long Nodes(AdObject o) => Count(db, "SELECT COUNT(*) FROM tblNode WHERE txtLDAPGUID = @p0", o.Guid.ToString());
            // Counts are taken first, because the shared database may already hold nodes for these
            // objects from other tests.
            long johns = Nodes(john), srvs = Nodes(srv);

            AM.FlatImport = true;
            // The start level is the domain root's. Sales, one level down, is in range, while John
            // (under CN=Users) and SRV01 (under CN=Computers), two levels down, are not.
            AM.InitialSinkLevel = AD.GetSinkLevel(Open("DC=corp,DC=local"));
            try
            {
                AM.ProcessUser(john);
                AM.ProcessComputer(srv);
                AM.ProcessOU(sales);
            }
            finally
            {
                AM.FlatImport = false;
                // The static flags are reset so that other in-process tests run as a normal
                // import.
                AM.InitialSinkLevel = -1;
            }
            // John and SRV01 gain no nodes, while Sales gets exactly one.
            Assert.Equal(johns, Nodes(john));
            Assert.Equal(srvs, Nodes(srv));
            Assert.Equal(1, Nodes(sales));
        }
    }
}
