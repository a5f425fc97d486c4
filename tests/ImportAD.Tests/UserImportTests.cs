/*
 * Runs the /users import in a child process against the sample directory and a fresh database per
 * test. The tests then query the tables for people, role members, nested roles, the membership
 * log, managers, removal stamps and foreign security principals. Users and UsersIn build the same
 * argument list; UsersIn first writes an edited directory text to a temporary file. The second
 * class calls FindPersonId, SetPersonManagers and RemoveOldUsers in this process on one shared
 * database. Its rows therefore carry a random Tag prefix, and each assertion looks only at rows
 * its own test made.
 */
using Mimerex.ImportAD;
using Xunit;

namespace ImportAD.Tests
{
    /// <summary>
    /// /users imports (people, roles, members, managers, removal, foreign principals), run as a
    /// user runs them against the sample directory and a fresh database; then the rules they rest on.
    /// </summary>
    public class UserImportTests
    {
        const string Sales = "CN=Sales,OU=Sales,DC=corp,DC=local";
        const string SalesOu = "OU=Sales,DC=corp,DC=local";
        /// <summary>
        /// A foreign principal DN with the SID as its CN; string.Format fills in the SID.
        /// </summary>
        const string Fsp = "CN={0},CN=ForeignSecurityPrincipals,DC=corp,DC=local";

        /// <summary>Runs /users (its options first in more) on the path, into database db.</summary>
        static (int Code, string Out) Users(string db, string path, params string[] more) => Run.ImportAD(null, UsersArgs(db, path, more));

        /// <summary>
        /// The connection options come before /users and the caller's words after it, so mode words
        /// such as remove and outsidegroups follow /users.
        /// </summary>
        static string[] UsersArgs(string db, string path, string[] more) =>
            new[] { "/adpath", "LDAP://" + path, "/server", "127.0.0.1", "/db", db, "/users" }.Concat(more).ToArray();

        /// <summary>Runs /users as Users does, against the directory text ldif.</summary>
        static (int Code, string Out) UsersIn(string ldif, string db, string path, params string[] more)
        {
            // A GUID in the name keeps concurrent tests from sharing a file. The finally block
            // deletes it even when the run throws.
            string file = Path.Combine(Path.GetTempPath(), $"users-{Guid.NewGuid():N}.ldif");
            File.WriteAllText(file, ldif);
            try
            {
                return Run.ImportAD(file, UsersArgs(db, path, more));
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Returns the first column of the single row as a string. It gives "" when the query
        /// returns no row or a non-string value such as a NULL group_concat over no rows. More than
        /// one row makes SingleOrDefault throw.
        /// </summary>
        static string One(string db, string sql, params object[] args) =>
            Database.Query(db, sql, args).Select(r => r[0] as string).SingleOrDefault() ?? "";

        /// <summary>
        /// bPersonSystem=0 leaves out system people, so a database with no imported people gives
        /// "". The where text is pasted into the SQL as is.
        /// </summary>
        static string People(string db, string where = "1=1") =>
            One(db, $"select group_concat(sPerson order by sPerson) from tPerson where bPersonSystem=0 and {where}");

        /// <summary>The role's members, direct ones or those included from role included.</summary>
        static string Members(string db, string role, string included = null) => One(db, @"select group_concat(p.sPerson order by p.sPerson)
            from tRolePerson rp join tPerson p on p.iPersonId=rp.liRolePersonPersonId join tRole r on r.iRoleId=rp.liRolePersonRoleId
            left join tRole i on i.iRoleId=rp.liRolePersonIncludedRoleId where r.sRole=@p0 and i.sRole <=> @p1", role, included);

        /// <summary>
        /// A name maps to its id. A duplicate person name makes ToDictionary throw, so each call
        /// also shows that no name was inserted twice.
        /// </summary>
        static Dictionary<string, int> Ids(string db) =>
            Database.Query(db, "select sPerson, iPersonId from tPerson").ToDictionary(r => (string)r[0], r => (int)r[1]);

        [Fact]
        public void PathNotInDirectoryOrWrongPasswordStops_RightLoginImports()
        {
            const string db = "users_directory";
            Database.Fresh(db);
            // A DN absent from the directory and a wrong password both end with code 1 and the
            // same message. The check after the loop shows that neither wrote a person.
            foreach (var (path, pswd) in new[] { ("OU=Nope,DC=corp,DC=local", "Passw0rd!"), (SalesOu, "wrong") })
            {
                var (code, output) = Users(db, path, "/login", @"CORP\Administrator", "/pswd", pswd);
                Assert.Equal(1, code);
                Assert.Contains($"\"LDAP://{path}\" - is not a valid LDAP path or server not responding or you have no access.", output);
            }
            Assert.Equal("", People(db));

            var ok = Users(db, SalesOu, "/login", @"CORP\Administrator", "/pswd", "Passw0rd!");
            Assert.Equal(0, ok.Code);
            Assert.Contains("Import was finished successfully", ok.Out);
            Assert.Equal("Ann Lee,Eva Horvath,Peter Novak", People(db));
        }

        [Fact]
        public void GroupPath_RoleMembersNestedGroupLogRegisteredUsersManagers_ThenPrimaryGroup()
        {
            const string db = "users_group";
            Database.Fresh(db);
            var (code, output) = Users(db, Sales);
            Assert.Equal(0, code);
            // A manager outside the imported set only gives a warning; the run still exits with 0.
            Assert.Contains("Warning: Manager 'CN=Board Chair,OU=Board,DC=corp,DC=local' not found in database", output);

            // With no included role, <=> compares NULL to NULL, so only direct members count. The
            // nested group's member shows up under Sales only as included from the nested role.
            Assert.Equal("Ann Lee,John Smith,Karl Berg,Peter Novak", Members(db, "Sales"));
            Assert.Equal("Eva Horvath", Members(db, "Sales Europe"));
            Assert.Equal("Eva Horvath", Members(db, "Sales", "Sales Europe"));
            Assert.Equal("Sales Europe", One(db, @"select m.sRole from tRoleRole rr join tRole r on r.iRoleId=rr.liRoleRoleRoleId
                join tRole m on m.iRoleId=rr.liRoleRoleMemberRoleId where r.sRole='Sales'"));
            // The nested role keeps its canonical path, its mail address and its
            // distribution-group flag, joined with "|".
            Assert.Equal("corp.local/Sales/Europe/Sales Europe|sales-europe@corp.local|1", One(db,
                "select concat_ws('|', AdPath, DistributionEmail, AdDistributionGroup) from tRole where sRole='Sales Europe'"));
            // Log rows in Id order: member type, member, operation and group. People have type 1
            // and the nested role type 2; every row here has operation 1.
            Assert.Equal("1 Eva Horvath 1 Sales Europe,1 Ann Lee 1 Sales,1 Peter Novak 1 Sales,1 John Smith 1 Sales,1 Karl Berg 1 Sales,2 Sales Europe 1 Sales",
                One(db, "select group_concat(concat_ws(' ', MemberTypeId, Member, OperationId, `Group`) order by Id) from RoleMembershipLog"));
            // Members of the role with behavior 20 are listed in person id order. The pre-existing
            // System row comes first, then the imported people in the order they were inserted.
            Assert.Equal("System,Ann Lee,Peter Novak,John Smith,Eva Horvath,Karl Berg", One(db, @"select group_concat(p.sPerson order by p.iPersonId)
                from tRolePerson rp join tPerson p on p.iPersonId=rp.liRolePersonPersonId join tRole r on r.iRoleId=rp.liRolePersonRoleId where r.RoleBehaviorId=20"));
            // Each pair is person>manager. The person whose manager wasn't found (the warning
            // above) has no pair.
            Assert.Equal("Ann Lee>Peter Novak,Eva Horvath>Peter Novak,John Smith>Ann Lee", One(db, @"select group_concat(concat(p.sPerson, '>', m.sPerson) order by p.sPerson)
                from tPerson p join tPerson m on m.iPersonId=p.liPersonManagerPersonId"));

            // Domain Users has no member values: its members are the users whose primary group it is.
            var ids = Ids(db);
            // The group has no member values, so its members come from the users whose primary
            // group it is. Only one person row is added, for the user not imported before.
            Assert.Equal(0, Users(db, "CN=Domain Users,CN=Users,DC=corp,DC=local").Code);
            Assert.Equal("Administrator,Ann Lee,Eva Horvath,John Smith,Peter Novak", Members(db, "Domain Users"));
            Assert.Equal(ids.Count + 1, Ids(db).Count);
        }

        [Fact]
        public void RootThenOuWithRemoveThenOutsidegroups_UpdateTheSameRows()
        {
            const string db = "users_ou";
            Database.Fresh(db);
            // Rows made before any import: one with a domain login but no GUID, which the import
            // should adopt, and one with neither login nor GUID.
            Database.Query(db, "insert into tPerson (sPerson, sPersonLogin) values ('Johnny', @p0), ('Manual', null)", @"CORP\jsmith");
            // A row with a GUID that no directory object has, so only removal can touch it.
            Database.Query(db, "insert into tPerson (sPerson, sPersonAdGuid) values ('Gone', @p0)", Guid.NewGuid().ToString());
            int johnny = Ids(db)["Johnny"];

            Assert.Equal(0, Users(db, "DC=corp,DC=local").Code);
            var ids = Ids(db);
            Assert.Equal(johnny, ids["John Smith"]);    // matched by CORP\jsmith, no GUID yet
            Assert.Equal("Administrator,Ann Lee,Eva Horvath,Gone,John Smith,Karl Berg,Manual,Peter Novak", People(db));

            // remove stamps the people not seen under the OU. /progress prints the step lines
            // checked below.
            var (code, output) = Users(db, SalesOu, "remove", "/progress");
            Assert.Equal(0, code);
            Assert.Contains("> OrganizationalUnit selected", output);
            Assert.Contains("> Removing old users...done", output);
            // Removal only stamps dPersonRemoved. The ids are unchanged, so no row is deleted or
            // recreated.
            Assert.Equal(ids, Ids(db));
            // Stamped rows are those outside the OU that carry a GUID, including the pre-made GUID
            // row. The manual row has no GUID and stays unstamped.
            Assert.Equal("Administrator,Gone,John Smith,Karl Berg", People(db, "dPersonRemoved is not null"));
            Assert.Equal("Ann Lee,Peter Novak", Members(db, "Sales"));     // members outside the OU left out

            // outsidegroups adds the group's members from outside the OU to Sales, and still
            // reuses the existing rows.
            Assert.Equal(0, Users(db, SalesOu, "outsidegroups").Code);
            Assert.Equal("Ann Lee,John Smith,Karl Berg,Peter Novak", Members(db, "Sales"));
            Assert.Equal(ids, Ids(db));
        }

        [Fact]
        public void UserPathImportsThatUserOnly_RemoveWarned()
        {
            const string db = "users_user";
            Database.Fresh(db);
            Database.Query(db, "insert into tPerson (sPerson, sPersonAdGuid) values ('Gone', @p0)", Guid.NewGuid().ToString());
            var (code, output) = Users(db, "CN=John Smith,CN=Users,DC=corp,DC=local", "remove");
            Assert.Equal(0, code);
            // For a single user path, remove is only warned about: the unknown GUID row below
            // keeps a null dPersonRemoved.
            Assert.Contains("Warning: \"Remove\" parameter will work only for DC root, group, container and organizational unit.", output);
            Assert.Equal("Gone,John Smith", People(db));
            Assert.Equal("", People(db, "dPersonRemoved is not null"));
            Assert.Equal("CORP\\jsmith|corp.local/Users/John Smith", One(db, "select concat_ws('|', SamAccountName, sPersonAdPath) from tPerson where sPerson='John Smith'"));
            // The imported user also becomes a member of the role with id 1.
            Assert.Equal("John Smith", One(db, "select p.sPerson from tRolePerson rp join tPerson p on p.iPersonId=rp.liRolePersonPersonId where rp.liRolePersonRoleId=1 and p.sPerson='John Smith'"));
        }

        [Fact]
        public void ForeignPrincipalResolvedInTrustedDomain_SkippedWhenItsDomainSaysSkip()
        {
            const string db = "users_foreign";
            Database.Fresh(db);
            // Sales also holds Lena Vogel of branch.local, which partner.local trusts; her principal comes
            // after Karl Berg's, whose domain is found first.
            string karl = "member: " + string.Format(Fsp, "S-1-5-21-4000-5000-6000-1105"), lena = "S-1-5-21-7100-7200-7300-1106";
            // The first principal's member line gets a second member line after it, for the added
            // principal. The text then gets that principal, a trusted-domain entry under the
            // partner domain naming the branch domain's SID, the branch domain and its user.
            string ldif = File.ReadAllText(Run.SampleLdif).Replace(karl, karl + "\nmember: " + string.Format(Fsp, lena)) + $@"
dn: {string.Format(Fsp, lena)}
objectClass: foreignSecurityPrincipal
objectSid: {lena}

dn: CN=branch.local,DC=partner,DC=local
objectClass: trustedDomain
securityIdentifier: S-1-5-21-7100-7200-7300
trustAttributes: 32

dn: DC=branch,DC=local
objectClass: domain
objectSid: S-1-5-21-7100-7200-7300

dn: CN=Lena Vogel,DC=branch,DC=local
objectClass: user
cn: Lena Vogel
sAMAccountName: lvogel
objectSid: {lena}
objectGUID: b4a0c000-0000-4000-8000-000000001106
";
            Assert.Equal(0, UsersIn(ldif, db, Sales).Code);
            // The first principal resolves to its user in the partner domain, with that domain's
            // login prefix, path and GUID.
            Assert.Equal("PARTNER\\kberg|partner.local/Users/Karl Berg|9a40e000-0000-4000-8000-000000001105", One(db,
                "select concat_ws('|', SamAccountName, sPersonAdPath, sPersonAdGuid) from tPerson where sPerson='Karl Berg'"));
            Assert.Equal("Ann Lee,John Smith,Karl Berg,Lena Vogel,Peter Novak", Members(db, "Sales"));

            // A Skip row for the partner domain makes the next run leave out that domain's
            // principals.
            Database.Query(db, "insert into AdTrustedDomain (DomainName, Skip) values ('partner.local', 1)");
            var (code, output) = UsersIn(ldif, db, Sales);
            Assert.Equal(0, code);
            Assert.Contains($"Warning: Skipped ForeignSecurityPrincipal \"LDAP://{string.Format(Fsp, "S-1-5-21-4000-5000-6000-1105")}\" (due settings).", output);
            Assert.Equal("Ann Lee,John Smith,Lena Vogel,Peter Novak", Members(db, "Sales"));
            // The skipped principal was a member after the first run, so this run logs its removal
            // with operation 2.
            Assert.Equal("Karl Berg", One(db, "select Member from RoleMembershipLog where OperationId=2"));
        }

        [Fact]
        public void ContainerPath_PrimaryGroupMembersOutsideItComeInOnlyWithOutsidegroups()
        {
            const string db = "users_container";
            Database.Fresh(db);
            // Without outsidegroups, a container path brings in only the primary-group members
            // found inside the container.
            Assert.Equal(0, Users(db, "CN=Users,DC=corp,DC=local").Code);
            Assert.Equal("Administrator,John Smith", Members(db, "Domain Users"));
            Assert.Equal("Administrator,John Smith", People(db));

            Assert.Equal(0, Users(db, "CN=Users,DC=corp,DC=local", "outsidegroups").Code);
            Assert.Equal("Administrator,Ann Lee,Eva Horvath,John Smith,Peter Novak", Members(db, "Domain Users"));
        }

        [Fact]
        public void ForeignPrincipalsOfWellKnownSidUnknownDomainOrMissingObjectAreSkipped()
        {
            const string db = "users_fsp";
            Database.Fresh(db);
            // Three principals as the test name orders them: a well-known SID, a SID of a domain
            // the directory doesn't know, and a SID of the sample domain with no user object.
            string[] sids = { "S-1-5-11", "S-1-5-21-7000-8000-9000-1105", "S-1-5-21-4000-5000-6000-1999" };
            string ldif = File.ReadAllText(Run.SampleLdif).Replace("member: " + string.Format(Fsp, "S-1-5-21-4000-5000-6000-1105"),
                string.Join("\n", sids.Select(s => "member: " + string.Format(Fsp, s))));
            foreach (string s in sids)
                ldif += $"\ndn: {string.Format(Fsp, s)}\nobjectClass: top\nobjectClass: foreignSecurityPrincipal\ncn: {s}\nobjectSid: {s}\n";
            var (code, output) = UsersIn(ldif, db, Sales);
            Assert.Equal(0, code);
            // The trailing comma matches the SID where it ends the CN of its DN, so any message
            // quoting this principal's path fails the check.
            Assert.DoesNotContain("S-1-5-11,", output);
            Assert.Contains($"Warning: Unknown domain for FSP: LDAP://{string.Format(Fsp, sids[1])}. FSP was skipped.", output);
            Assert.Contains($"Warning: Skipped nonexisting ForeignSecurityPrincipal \"LDAP://{string.Format(Fsp, sids[2])}\".", output);
            Assert.Equal("Ann Lee,John Smith,Peter Novak", Members(db, "Sales"));
        }
    }

    /// <summary>The database rules of the /users import, called in this process.</summary>
    [Collection("Directory")]
    public class UserImportRuleTests
    {
        /// <summary>
        /// The shared database keeps rows from earlier tests and runs. Eight random hex characters
        /// make this run's names unique.
        /// </summary>
        static readonly string Tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>Adds a person row named Tag-name; returns its id.</summary>
        static int Person(string db, string name, string columns = "", params object[] values)
        {
            // columns starts with a comma. One @pN placeholder is added for each extra value,
            // after @p0 for the tagged name.
            Database.Query(db, $"insert into tPerson (sPerson{columns}) values (@p0{string.Concat(values.Select((_, i) => $", @p{i + 1}"))})",
                new object[] { Tag + "-" + name }.Concat(values).ToArray());
            // The tagged name is unique, so reading it back finds the row just inserted.
            return (int)Database.Query(db, "select iPersonId from tPerson where sPerson=@p0", Tag + "-" + name)[0][0];
        }

        static object Column(string db, string column, int id) =>
            Database.Query(db, $"select {column} from tPerson where iPersonId=@p0", id)[0][0];

        [Fact]
        public void FindPersonId_ByGuidFirst_ThenDomainLogin_ThenBareLogin_OnlyForPeopleWithoutGuid()
        {
            string db = InProcess.Init();
            // A user of its own, so that no other test's rows match it.
            Guid guid = Guid.NewGuid();
            // A user object that only this test adds to a copy of the sample directory, with its
            // own GUID and a login taken from Tag.
            string sam = "t" + Tag, file = Path.Combine(Path.GetTempPath(), $"user-{Tag}.ldif");
            File.WriteAllText(file, File.ReadAllText(Run.SampleLdif) + $"\ndn: CN={sam},CN=Users,DC=corp,DC=local\nobjectClass: top\nobjectClass: user\n" +
                $"cn: {sam}\nsAMAccountName: {sam}\nobjectSid: S-1-5-21-1000-2000-3000-9999\nobjectGUID: {guid}\n");
            try
            {
                // The variable is process-wide. The class is in the Directory collection, whose
                // tests xUnit doesn't run in parallel, and the finally block puts the sample path
                // back.
                Environment.SetEnvironmentVariable("DIRECTORY_LDIF", file);
                var de = new AdObject($"LDAP://CN={sam},CN=Users,DC=corp,DC=local", null, null);
                // No row matches yet, and the result is 0.
                Assert.Equal(0, Db.FindPersonId(de));
                // A row with the domain login but another GUID. It must not match, because login
                // matching applies only to people without a GUID.
                Person(db, "linked", ", sPersonLogin, sPersonAdGuid", @"CORP\" + sam, Guid.NewGuid().ToString());
                Assert.Equal(0, Db.FindPersonId(de));       // linked to another directory object
                // The bare login in another letter case matches, so the login comparison here
                // ignores case.
                int bare = Person(db, "bare", ", sPersonLogin", sam.ToUpper());
                Assert.Equal(bare, Db.FindPersonId(de));
                // A domain login match is preferred over the bare login match found before.
                int full = Person(db, "full", ", sPersonLogin", @"corp\" + sam);
                Assert.Equal(full, Db.FindPersonId(de));
                // A GUID match wins over both login matches.
                int byGuid = Person(db, "guid", ", sPersonAdGuid", guid.ToString());
                Assert.Equal(byGuid, Db.FindPersonId(de));
            }
            finally
            {
                Environment.SetEnvironmentVariable("DIRECTORY_LDIF", Run.SampleLdif);
                File.Delete(file);
            }
        }

        [Fact]
        public void SetPersonManagers_NullClearsTheManager_DnWithNoPathSkipped_DnWithQuoteFindsItsPerson()
        {
            string db = InProcess.Init();
            // The manager's canonical path contains an apostrophe and Tag, so it is unique and
            // exercises quoting.
            int manager = Person(db, "manager", ", sPersonAdPath", $"corp.local/Users/O'Neil {Tag}");
            int person = Person(db, "person", ", liPersonManagerPersonId", manager);
            // Console output is captured so that the test can check that no warning was printed.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // A DN with no path (skipped) first, and as the last entry.
                Db.SetPersonManagers(new Dictionary<int, string> { [manager] = "O=Elsewhere", [person] = null, [-1] = "O=Elsewhere" });
                // A null DN clears the manager. The DNs with no path are skipped without a
                // warning, whether they come first or last.
                Assert.Equal(DBNull.Value, Column(db, "liPersonManagerPersonId", person));
                Db.SetPersonManagers(new Dictionary<int, string> { [person] = $"CN=O'Neil {Tag},CN=Users,DC=corp,DC=local" });
                // The DN with an apostrophe resolves through the stored canonical path to the
                // manager row.
                Assert.Equal(manager, Column(db, "liPersonManagerPersonId", person));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.DoesNotContain("Warning", output.ToString());
        }

        [Fact]
        public void RemoveOldUsers_StampsOnlyUnseenPeopleWithGuid_NotGuestsNorAlreadyRemoved()
        {
            string db = InProcess.Init();
            int unseen = Person(db, "unseen", ", sPersonAdGuid", Guid.NewGuid().ToString());
            int noGuid = Person(db, "noguid");
            int guest = Person(db, "guest", ", sPersonAdGuid, bPersonGuest", Guid.NewGuid().ToString(), true);
            // A fixed earlier stamp, so the test can check that an already removed row keeps its
            // first removal time.
            var earlier = new DateTime(2001, 1, 1);
            int removed = Person(db, "removed", ", sPersonAdGuid, dPersonRemoved", Guid.NewGuid().ToString(), earlier);
            // Every other row, other tests' too, was seen by this run.
            var seen = Database.Query(db, "select iPersonId from tPerson").Select(r => (int)r[0])
                .Where(id => id != unseen && id != noGuid && id != guest && id != removed).ToDictionary(id => id.ToString());

            // The keys are the ids as text. Every row missing from them is a candidate for the
            // removal stamp.
            Db.RemoveOldUsers(seen);
            // Only the unseen row with a GUID gets a new stamp. Rows without a GUID, guest rows
            // and already stamped rows are left as they were.
            Assert.IsType<DateTime>(Column(db, "dPersonRemoved", unseen));
            Assert.Equal(DBNull.Value, Column(db, "dPersonRemoved", noGuid));
            Assert.Equal(DBNull.Value, Column(db, "dPersonRemoved", guest));
            Assert.Equal(earlier, Column(db, "dPersonRemoved", removed));
        }
    }
}
