/*
 * Checks what the /users import writes beyond the standard person columns: /usermap targets
 * (company, personal number, typed custom columns), portraits with their hash, and the locale. The
 * first two tests run the program against fresh databases and read the rows back through People.
 * People flattens each result into one string, so each assertion checks a whole table at once. The
 * last test calls the value parsers in this process after InProcess.Init and checks how static
 * text and directory attributes turn into a custom column's type.
 */
using System.Data;
using Mimerex.ImportAD;
using Xunit;

namespace ImportAD.Tests
{
    /// <summary>
    /// /usermap, portraits and locale: the person data that /users writes besides the
    /// standard columns, and the typed values of custom person columns.
    /// </summary>
    [Collection("Directory")]
    public class PersonDataTests
    {
        const string Sales = "LDAP://OU=Sales,DC=corp,DC=local";

        /// <summary>
        /// Values are joined with commas and rows with " | ". DateTime values are formatted to the
        /// minute with a fixed pattern, so the expected strings carry no seconds and don't depend
        /// on the culture's date format.
        /// </summary>
        static string People(string db, string sql) =>
            string.Join(" | ", Database.Query(db, sql).Select(r => string.Join(",", r.Select(v => v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm") : v.ToString()))));

        [Fact]
        public void UsermapLinksCompanySetsPersonalNumberAndTypedCustomColumns()
        {
            string conn = Database.Fresh("usermap");
            const string sql = @"SELECT p.sPerson, p.sPersonPersonalNumber, a.sAccount, c.CostCenter, c.Extension, c.HireDate FROM tPerson p
                JOIN tAccount a ON a.iAccountId = p.liAccountId JOIN tPersonCust c ON c.liPersonId = p.iPersonId ORDER BY p.sPerson";
            // This count is compared after the rejected run to show that the bad mapping wrote no
            // person.
            object seed = Database.Query("usermap", "SELECT COUNT(*) FROM tPerson")[0][0];
            // A custom column that tColumn does not list stops the run before any person is written.
            var (code, output) = Run.ImportAD(null, "/adpath", Sales, "/conn", conn, "/users", "/usermap", "@tPersonCust.Nope=AD.mail");
            Assert.Equal(1, code);
            Assert.Contains("Target can be one of the following values: Company, PersonalNumber or custom item in @tPersonCust.Item format", output);
            Assert.Equal(seed, Database.Query("usermap", "SELECT COUNT(*) FROM tPerson")[0][0]);

            (code, output) = Run.ImportAD(null, "/adpath", Sales, "/conn", conn, "/users", "/usermap", "Company=AD.company",
                "/usermap", "PersonalNumber=AD.employeeID", "/usermap", "@tPersonCust.CostCenter=AD.department",
                "/usermap", "@tPersonCust.Extension='42'", "/usermap", "@tPersonCust.HireDate=AD.whenCreated");
            Assert.Equal(0, code);
            Assert.Contains("Import was finished successfully", output);
            // Every person gets the same company and the static '42' extension. CostCenter takes
            // each person's department, and HireDate takes their whenCreated, read back as a
            // DateTime.
            Assert.Equal("Ann Lee,1001,Corp s.r.o.,Sales,42,2023-01-15 08:30 | Eva Horvath,1003,Corp s.r.o.,Sales,42,2023-02-01 08:30 | "
                + "Peter Novak,1002,Corp s.r.o.,Sales,42,2023-01-15 08:35", People("usermap", sql));
            // All three people share a single tAccount row, so one company value is stored once
            // and not once per person.
            Assert.Equal(1L, Database.Query("usermap", "SELECT COUNT(*) FROM tAccount")[0][0]);

            // A second run with a static company relinks everyone to a new company row; the personal
            // number and the custom columns, not mapped this time, keep their values.
            (code, _) = Run.ImportAD(null, "/adpath", Sales, "/conn", conn, "/users", "/usermap", "Company='Acme'");
            Assert.Equal(0, code);
            Assert.Equal("Ann Lee,1001,Acme,Sales,42,2023-01-15 08:30 | Eva Horvath,1003,Acme,Sales,42,2023-02-01 08:30 | "
                + "Peter Novak,1002,Acme,Sales,42,2023-01-15 08:35", People("usermap", sql));
        }

        [Fact]
        public void PortraitsWithHashUnlessNoportraitsAndLocaleFromLanguageElseCountry()
        {
            string conn = Database.Fresh("portraits");
            // IFNULL turns a missing locale, portrait or hash into an empty field. TO_BASE64 makes
            // the binary portrait comparable as text.
            const string sql = @"SELECT sPerson, IFNULL(iPersonLocaleId, ''), IFNULL(TO_BASE64(PersonPortrait), ''), IFNULL(PersonPortraitHash, '')
                FROM tPerson WHERE sPerson IN ('Ann Lee', 'Peter Novak', 'Eva Horvath', 'John Smith') ORDER BY sPerson";
            string[] args = { "/adpath", "LDAP://DC=corp,DC=local", "/conn", conn, "/users" };
            // The first run adds /noportraits, so only locales are filled. The second run reuses
            // args without it.
            var (code, output) = Run.ImportAD(null, args.Append("/noportraits").ToArray());
            Assert.Equal(0, code);
            Assert.Contains("Import was finished successfully", output);
            // John: preferredLanguage en; Ann: cs; Peter and Eva: only countryCode 203, 703.
            Assert.Equal("Ann Lee,1029,, | Eva Horvath,1051,, | John Smith,1033,, | Peter Novak,1029,,", People("portraits", sql));

            // An update fills the portraits (thumbnailPhoto, else jpegPhoto) but keeps a locale already set.
            Database.Query("portraits", "UPDATE tPerson SET iPersonLocaleId = 1031 WHERE sPerson = 'Ann Lee'");
            (code, _) = Run.ImportAD(null, args);
            Assert.Equal(0, code);
            // The locale set by hand between the runs survives. Portraits and hashes appear only
            // for the two people whose directory entries carry photo data; the others stay empty.
            Assert.Equal("Ann Lee,1031,/9j/4AAQSkZJRgAB/9k=,0936618C04C6C867C2B88B42599F873BE1586DA262BB2AFAF127849FD5F873FE | Eva Horvath,1051,, | "
                + "John Smith,1033,, | Peter Novak,1029,/9j/2wBDAAj/2Q==,9AF6C7193E0E3D5CFFF8832ACE07A66F9B626C4EF84A00AAD69BBD5F2EC25F87",
                People("portraits", sql));
        }

        [Fact]
        public void CustomColumnValuesTakeTheColumnTypeOrAFallback()
        {
            InProcess.Init();
            Assert.Equal(42, Db.ParseStaticProperty("42", SqlDbType.Int));
            // Static text that doesn't parse falls back to 0 for Int. For Bit only "1" gives true,
            // so "2" is false. An unparsable date gives null, not a default date.
            Assert.Equal(0, Db.ParseStaticProperty("forty", SqlDbType.Int));
            Assert.Equal(true, Db.ParseStaticProperty("1", SqlDbType.Bit));
            Assert.Equal(false, Db.ParseStaticProperty("2", SqlDbType.Bit));
            Assert.Null(Db.ParseStaticProperty("no date", SqlDbType.DateTime));

            var ann = new AdObject("LDAP://CN=Ann Lee,OU=Sales,DC=corp,DC=local", null, null);
            Assert.Equal(203, Db.ParseADProperty("countryCode", SqlDbType.Int, ann));
            // A directory value that doesn't fit the column type gives DBNull.Value here, unlike
            // the static parse's 0 or null.
            Assert.Equal(DBNull.Value, Db.ParseADProperty("department", SqlDbType.Int, ann));
            Assert.Equal(DBNull.Value, Db.ParseADProperty("extensionAttribute1", SqlDbType.DateTime, ann));
            Assert.Equal("Sales", Db.ParseADProperty("department", SqlDbType.NVarChar, ann));
        }
    }
}
