/*
 * Reads the sample LDIF directory through the program's AdObject and AD classes in this process
 * and asserts what they return. The DIRECTORY_LDIF environment variable picks the file the
 * directory reads. The static constructor points it at the sample, and one test swaps in a
 * generated file and restores the sample in finally, which is why the class belongs to a
 * collection that never runs in parallel. Several tests check that a server prefix such as
 * dc1.corp.local carries over to children, the domain root, search results and group members.
 */
using System.Text;
using Mimerex.ImportAD;
using Xunit;

namespace ImportAD.Tests
{
    /// <summary>
    /// Classes marked [Collection("Directory")] run one at a time, since the environment variable
    /// and the program's static state are process-wide.
    /// </summary>
    [CollectionDefinition("Directory", DisableParallelization = true)]
    public class DirectoryCollection
    {
    }

    /// <summary>
    /// Reading the directory through the program's own classes (AD, AdObject), in this process,
    /// against the sample directory stubs/DirectoryServices/corp.ldif.
    /// </summary>
    [Collection("Directory")]
    public class DirectoryTests
    {
        const string Ann = "LDAP://CN=Ann Lee,OU=Sales,DC=corp,DC=local";
        const string Peter = "LDAP://CN=Peter Novak,OU=Sales,DC=corp,DC=local";
        const string Eva = "LDAP://CN=Eva Horvath,OU=Europe,OU=Sales,DC=corp,DC=local";
        const string John = "LDAP://CN=John Smith,CN=Users,DC=corp,DC=local";

        static DirectoryTests()
        {
            Environment.SetEnvironmentVariable("DIRECTORY_LDIF", Run.SampleLdif);
        }

        static AdObject Open(string path) => new AdObject(path, null, null);

        [Fact]
        public void UserStringsSidGuidAndBinaryReadBySchemaSyntax()
        {
            var ann = Open(Ann);
            Assert.Equal("Ann Lee", AD.ParamStringOrNull(ann, "DisplayName"));
            Assert.Equal("ann.lee@corp.local", AD.ParamStringOrNull(ann, "userPrincipalName"));
            Assert.Equal("Ann Lee", AD.ParamStringOrNull(ann, "name"));
            Assert.Equal("CN=Ann Lee,OU=Sales,DC=corp,DC=local", AD.ParamStringOrNull(ann, "distinguishedName"));
            Assert.Equal("CN=Peter Novak,OU=Sales,DC=corp,DC=local", AD.ParamStringOrNull(ann, "manager"));
            // Binary objectSid and objectGUID come back as their text forms, while thumbnailPhoto
            // comes back as comma-separated hex bytes with no zero padding (0x0).
            Assert.Equal("S-1-5-21-1000-2000-3000-1101", AD.ParamStringOrNull(ann, "objectSid"));
            Assert.Equal("c0de0000-0000-4000-8000-000000001101", AD.ParamStringOrNull(ann, "objectGUID"));
            Assert.Equal("0xFF,0xD8,0xFF,0xE0,0x0,0x10,0x4A,0x46,0x49,0x46,0x0,0x1,0xFF,0xD9", AD.ParamStringOrNull(ann, "thumbnailPhoto"));
            // An attribute with no value reads as DBNull.Value from the OrNull reader and as an
            // empty string from the OrEmpty reader.
            Assert.Equal(DBNull.Value, AD.ParamStringOrNull(Open(Eva), "preferredLanguage"));
            Assert.Equal("", AD.ParamStringOrEmpty(Open(Eva), "jpegPhoto"));

            Assert.Equal("S-1-5-21-1000-2000-3000-1101", ann.SID);
            Assert.Equal(1101, ann.RID);
            Assert.True(ann.IsResolvableObject);
            Assert.Equal("CN=Ann Lee,OU=Sales,DC=corp,DC=local", ann.DistinguishedName);
            // Name is the relative DN with its CN= prefix, unlike the name attribute read above.
            Assert.Equal("CN=Ann Lee", ann.Name);
            Assert.Equal(new Guid("c0de0000-0000-4000-8000-000000001101"), ann.Guid);
            // securityIdentifier on the trusted-domain entry holds raw SID bytes, which
            // SidToString turns into text.
            Assert.Equal("S-1-5-21-4000-5000-6000", AD.SidToString(Open("LDAP://CN=partner.local,CN=System,DC=corp,DC=local").Properties["securityIdentifier"].Value));
        }

        [Fact]
        public void UserNumbersDatesAndLargeIntegerDates()
        {
            var ann = Open(Ann);
            Assert.Equal(203, AD.ParamIntOrNull(ann, "countryCode"));
            Assert.Equal(512, AD.ParamIntOrNull(ann, "userAccountControl"));
            Assert.Equal(DBNull.Value, AD.ParamIntOrNull(ann, "employeeNumber"));
            Assert.Equal(new DateTime(2023, 1, 15, 8, 30, 0), AD.ParamDateTimeOrNull(ann, "whenCreated"));
            // lastLogonTimestamp is a large integer of file-time ticks, converted here to a date,
            // whereas whenCreated is read as a plain date.
            Assert.Equal(new DateTime(2024, 3, 1, 9, 30, 0, DateTimeKind.Utc), AD.ParamDateTimeOrNullLargeInteger(ann, "lastLogonTimestamp"));
            // Eva's LowPart has its top bit set.
            Assert.Equal(new DateTime(2024, 2, 20, 7, 15, 0, DateTimeKind.Utc), AD.ParamDateTimeOrNullLargeInteger(Open(Eva), "lastLogonTimestamp"));
            Assert.Equal(DBNull.Value, AD.ParamDateTimeOrNullLargeInteger(Open("LDAP://CN=Administrator,CN=Users,DC=corp,DC=local"), "lastLogonTimestamp"));
            // groupType comes back as a signed 32-bit int, so a value with its top bit set is
            // negative.
            Assert.Equal(-2147483646, Open("LDAP://CN=Sales,OU=Sales,DC=corp,DC=local").Properties["groupType"].Value as int?);
        }

        [Fact]
        public void LocaleFromPreferredLanguageElseCountryCodePortraitsAndDisabledAccounts()
        {
            Assert.Equal(1029, Open(Ann).LCID);     // preferredLanguage cs
            Assert.Equal(1033, Open(John).LCID);    // preferredLanguage en
            Assert.Equal(1029, Open(Peter).LCID);   // only countryCode 203
            Assert.Equal(1051, Open(Eva).LCID);     // only countryCode 703

            // Peter's portrait equals his jpegPhoto, as ParamImgOrNull confirms below. Eva's
            // jpegPhoto reads empty and her Portrait is null.
            Assert.Equal(Convert.FromBase64String("/9j/4AAQSkZJRgAB/9k="), Open(Ann).Portrait);
            Assert.Equal(Convert.FromBase64String("/9j/2wBDAAj/2Q=="), Open(Peter).Portrait);
            Assert.Null(Open(Eva).Portrait);
            Assert.Equal(Convert.FromBase64String("/9j/2wBDAAj/2Q=="), AD.ParamImgOrNull(Open(Peter), "jpegPhoto"));

            Assert.False(Open(Ann).AccountIsDisabled);
            Assert.True(Open(Eva).AccountIsDisabled);
            Assert.True(Open("LDAP://CN=SALES-PC02,OU=Europe,OU=Sales,DC=corp,DC=local").AccountIsDisabled);
        }

        [Fact]
        public void NetbiosDomainNameFromThePartitionsCrossRef()
        {
            // The NetBIOS name is looked up per domain, so the second domain yields its own name,
            // and a server-prefixed path gives the same result as a plain one.
            Assert.Equal("CORP", AD.GetNetbiosDomainName(Open(Ann)));
            Assert.Equal("PARTNER", AD.GetNetbiosDomainName(Open("LDAP://CN=Karl Berg,CN=Users,DC=partner,DC=local")));
            Assert.Equal("CORP", AD.GetNetbiosDomainName(Open("LDAP://dc1.corp.local/" + Ann.Substring(7))));
        }

        [Fact]
        public void ServerHostnameAndFqdnKeptThroughChildrenParentsAndSearches()
        {
            var sales = Open("LDAP://dc1.corp.local/OU=Sales,DC=corp,DC=local");
            // Only a server-prefixed path has a hostname; without one, an empty string is
            // returned. GetFQDN joins the DC components, and with true it returns only the first
            // label.
            Assert.Equal("dc1.corp.local", AD.GetServerHostname(sales));
            Assert.Equal("", AD.GetServerHostname(Open(Ann)));
            Assert.Equal("corp.local", AD.GetFQDN(sales));
            Assert.Equal("corp", AD.GetFQDN(sales, true));
            Assert.Equal("partner.local", AD.GetFQDN(Open("LDAP://CN=Karl Berg,CN=Users,DC=partner,DC=local")));

            var children = new List<string>();
            // Children enumerated from a server-prefixed entry keep that server and domain.
            foreach (System.DirectoryServices.DirectoryEntry child in sales.Children)
            {
                Assert.Equal("dc1.corp.local", AD.GetServerHostname(child));
                Assert.Equal("corp.local", AD.GetFQDN(child));
                children.Add(child.Name);
            }
            // The exact list and order are asserted: users, the Sales group, a computer and the
            // nested OU, but no grandchild such as Eva.
            Assert.Equal(new[] { "CN=Ann Lee", "CN=Peter Novak", "CN=Sales", "CN=SALES-PC01", "OU=Europe" }, children);

            var eva = Open("LDAP://dc1.corp.local/" + Eva.Substring(7));
            // Sink level counts the components below the domain root: OU=Sales is 1, OU=Europe is
            // 2 and CN=Eva Horvath is 3.
            Assert.Equal(3, AD.GetSinkLevel(eva));
            Assert.Equal("LDAP://dc1.corp.local/DC=corp,DC=local", AD.GetAdRootPath(eva));
            Assert.Equal("LDAP://dc1.corp.local/DC=corp,DC=local", AD.GetAdRoot(eva).Path);

            // primary-group members: people only (objectCategory=user), from the whole domain
            var primary = AD.SearchObjects(new AdObject(AD.GetAdRootPath(eva), null, null), "(&(objectCategory=user)(primaryGroupID=513))");
            // The search spans the whole domain and includes disabled Eva. The order is asserted
            // as well, and every result keeps the server.
            Assert.Equal(new[] { "Administrator", "John Smith", "Ann Lee", "Peter Novak", "Eva Horvath" },
                primary.Select(p => Open(p).Properties["cn"].Value.ToString()));
            Assert.All(primary, p => Assert.Equal("dc1.corp.local", AD.GetServerHostname(Open(p))));
        }

        [Fact]
        public void GroupMembersOfTheSampleDirectory()
        {
            // The members include a user from another container, a nested group and a foreign
            // security principal, each as a full path carrying the group's server.
            var members = AD.GetGroupMembers(Open("LDAP://dc1.corp.local/CN=Sales,OU=Sales,DC=corp,DC=local"));
            Assert.Equal(new[]
            {
                "LDAP://dc1.corp.local/CN=Ann Lee,OU=Sales,DC=corp,DC=local",
                "LDAP://dc1.corp.local/CN=Peter Novak,OU=Sales,DC=corp,DC=local",
                "LDAP://dc1.corp.local/CN=John Smith,CN=Users,DC=corp,DC=local",
                "LDAP://dc1.corp.local/CN=Sales Europe,OU=Europe,OU=Sales,DC=corp,DC=local",
                "LDAP://dc1.corp.local/CN=S-1-5-21-4000-5000-6000-1105,CN=ForeignSecurityPrincipals,DC=corp,DC=local",
            }, members);
            // Domain Users yields an empty list, so primary-group members come only from the
            // primaryGroupID search above.
            Assert.Empty(AD.GetGroupMembers(Open("LDAP://CN=Domain Users,CN=Users,DC=corp,DC=local")));
        }

        [Fact]
        public void GroupMembersComeBackThroughSeveralRanges()
        {
            // A generated group of 2500 members, numbered with four digits so that the expected
            // list sorts in member order.
            var ldif = new StringBuilder("dn: CN=Big,DC=test,DC=local\nobjectClass: top\nobjectClass: group\ncn: Big\n");
            var expected = new List<string>();
            for (int i = 0; i < 2500; i++)
            {
                ldif.Append($"member: CN=User {i:D4},OU=People,DC=test,DC=local\n");
                expected.Add($"LDAP://dc1.test.local/CN=User {i:D4},OU=People,DC=test,DC=local");
            }
            string file = Path.Combine(Path.GetTempPath(), $"biggroup-{Guid.NewGuid():N}.ldif");
            File.WriteAllText(file, ldif.ToString());
            try
            {
                // Points the directory at the generated file. The finally block puts the sample
                // back and deletes the file, so later tests in the collection still read the
                // sample.
                Environment.SetEnvironmentVariable("DIRECTORY_LDIF", file);
                // Every member must come back exactly once, in order, with the server taken from
                // the group's path.
                Assert.Equal(expected, AD.GetGroupMembers(Open("LDAP://dc1.test.local/CN=Big,DC=test,DC=local")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("DIRECTORY_LDIF", Run.SampleLdif);
                File.Delete(file);
            }
        }

        [Theory]
        [InlineData(AdObject.AdClass.User, "CN=Ann Lee,OU=Sales,DC=corp,DC=local")]
        [InlineData(AdObject.AdClass.User, "CN=Karl Berg,CN=Users,DC=partner,DC=local")]
        [InlineData(AdObject.AdClass.Group, "CN=Sales Europe,OU=Europe,OU=Sales,DC=corp,DC=local")]
        [InlineData(AdObject.AdClass.Computer, "CN=SRV01,CN=Computers,DC=corp,DC=local")]
        [InlineData(AdObject.AdClass.OrganizationalUnit, "OU=Europe,OU=Sales,DC=corp,DC=local")]
        [InlineData(AdObject.AdClass.Container, "CN=Users,DC=corp,DC=local")]
        [InlineData(AdObject.AdClass.ForeignSecurityPrincipal, "CN=S-1-5-21-4000-5000-6000-1105,CN=ForeignSecurityPrincipals,DC=corp,DC=local")]
        [InlineData(AdObject.AdClass.Unknown, "DC=corp,DC=local")]
        [InlineData(AdObject.AdClass.Unknown, "CN=partner.local,CN=System,DC=corp,DC=local")]
        public void ClassOfEachKindOfEntry(AdObject.AdClass expected, string dn)
        {
            // The domain root and the trusted-domain entry both map to Unknown.
            Assert.Equal(expected, Open("LDAP://" + dn).Class);
            // The class must stay the same with a server prefix and with a lower-cased DN.
            Assert.Equal(expected, Open("LDAP://dc1.corp.local/" + dn.ToLowerInvariant()).Class);
        }
    }
}
