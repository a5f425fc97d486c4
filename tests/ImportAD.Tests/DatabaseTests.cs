using Xunit;

namespace ImportAD.Tests
{
    /// <summary>The database check, against MariaDB through the SQL Server stand-in.</summary>
    public class DatabaseTests
    {
        [Theory]
        [InlineData("version_server")]
        [InlineData("version_conn")]
        public void VersionCheckPassesOnFreshDatabaseAndStopsOnOtherVersion(string db)
        {
            string conn = Database.Fresh(db);
            string[] args = db == "version_server"
                ? new[] { "/adpath", "LDAP://OU=Nope,DC=corp,DC=local", "/server", "127.0.0.1", "/db", db, "/users" }
                : new[] { "/adpath", "LDAP://OU=Nope,DC=corp,DC=local", "/conn", conn, "/users" };

            // A fresh database passes the check and the run goes on to the directory path, which is not there.
            var (_, output) = Run.ImportAD(null, args);
            Assert.DoesNotContain("Database is version", output);
            Assert.Contains("is not a valid LDAP path", output);

            Database.Query(db, "UPDATE tDb SET Version = @p0", "99z");
            var (code, stopped) = Run.ImportAD(null, args);
            Assert.Equal(1, code);
            Assert.Contains("Error: Database is version 99z, program requires version 100f", stopped);
        }
    }
}
