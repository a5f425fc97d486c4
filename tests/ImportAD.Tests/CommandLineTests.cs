/*
 * Checks the program's argument handling from two sides. Run.ImportAD runs the program and returns
 * its exit code and printed output, while other tests parse arguments with CmdLine in this
 * process. A bad argument must exit with 1 and print its error followed by the syntax help, and
 * /help must exit with 0. Parsed /usermap values land in the static
 * MapCmdLineParameter.OverrideMap, which all CmdLine instances share. AD.DNtoPath, AD.SidToString
 * and Program.TrimStringToDisplay are checked directly at the end.
 */
using Mimerex.ImportAD;
using CmdLine = Mimerex.ImportAD.CmdLine;
using Xunit;

namespace ImportAD.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void HelpPrintsBannerAndSyntax()
        {
            var (code, output) = Run.ImportAD(null, "/help");
            Assert.Equal(0, code);
            Assert.Contains("AD import v", output);
            Assert.Contains("Syntax:", output);
            Assert.Contains("/adpath <LDAP path>", output);
        }

        /// <summary>
        /// The message comes first and the remaining values bind to params args. With only /usermap
        /// Company, the map format error is printed instead of a missing-parameter error, because
        /// the value is checked as soon as it is assigned.
        /// </summary>
        [Theory]
        [InlineData("Error: unknown parameter 'foo'", "/foo")]
        [InlineData("Error: multiple definition of 'users'", "/users", "/users")]
        [InlineData("Error: unbound value 'abc'", "abc")]
        [InlineData("Error: Missing parameter 'adpath'", "/server", "s", "/db", "d", "/users")]
        [InlineData("Error: Missing parameter 'conn'", "/adpath", "LDAP://DC=corp,DC=local", "/server", "s", "/users")]
        [InlineData("Error: Missing parameter 'users'", "/adpath", "LDAP://DC=corp,DC=local", "/conn", "c")]
        [InlineData("Error: Parameter 'adpath' needs value", "/adpath", "/conn", "c", "/users")]
        [InlineData("Error: Unknown option 'all' in parameter 'users'", "/adpath", "a", "/conn", "c", "/users", "remove,all")]
        [InlineData("Error: Unknown option 'printers' in parameter 'objects'", "/adpath", "a", "/conn", "c", "/objects", "users,printers")]
        [InlineData("Error: Specify at least one option in parameter 'objects'", "/adpath", "a", "/conn", "c", "/objects", "flat")]
        [InlineData("Map parameter must have this format: Target=Property", "/usermap", "Company")]
        public void ArgumentErrorShowsMessageAndHelp(string message, params string[] args)
        {
            var (code, output) = Run.ImportAD(null, args);
            Assert.Equal(1, code);
            Assert.Contains(message, output);
            Assert.Contains("Syntax:", output);
        }

        [Fact]
        public void ParseRejectsUnknownRepeatedAndUnboundButTakesManyMaps()
        {
            // A dash works as a switch prefix just like a slash, and the error quotes the name as
            // it was typed.
            Assert.Contains("unknown parameter 'Help'", Assert.Throws<Mimerex.CmdLineException>(() => new CmdLine().Parse(new[] { "-Help" })).Message);
            Assert.Contains("multiple definition of 'wait'", Assert.Throws<Mimerex.CmdLineException>(() => new CmdLine().Parse(new[] { "/wait", "-wait" })).Message);
            Assert.Contains("unbound value 'x'", Assert.Throws<Mimerex.CmdLineException>(() => new CmdLine().Parse(new[] { "/wait", "w", "x" })).Message);

            // The map is static, so it is cleared before parsing and again at the end to keep
            // other tests unaffected.
            var map = Mimerex.ImportAD.Util.CmdLine.MapCmdLineParameter.OverrideMap;
            map.Clear();
            var cmd = new CmdLine();
            // Unlike other parameters, usermap may repeat. A plain target is lower-cased behind
            // '@' (Company becomes @company), while a table.[column] target keeps its case with
            // the dot and brackets joined by '_'. A quoted value is static with doubled quotes
            // undone ('O''Hara' becomes O'Hara), and AD.employeeID names the directory property
            // employeeID.
            cmd.Parse(new[] { "/adpath", "LDAP://DC=corp,DC=local", "/usermap", "Company='O''Hara'", "-usermap", "PersonalNumber=AD.employeeID", "/usermap", "@tPersonCust.[Cost Centre]=AD.department" });
            Assert.Equal("LDAP://DC=corp,DC=local", cmd[CmdParam.AdPath].Value);
            Assert.True(cmd[CmdParam.AdPath].IsPresent);
            Assert.Equal("O'Hara", map["@company"].Property);
            Assert.True(map["@company"].Static);
            Assert.Equal("employeeID", map["@personalnumber"].Property);
            Assert.False(map["@personalnumber"].Static);
            Assert.Equal("department", map["@tPersonCust_Cost Centre"].Property);
            map.Clear();
        }

        [Fact]
        public void UsermapValueNeedsEqualsAndAQuotedOrAdProperty()
        {
            var prm = new CmdLine()[CmdParam.UserMap];
            Assert.Equal("Map parameter must have this format: Target=Property", Assert.Throws<Exception>(() => { prm.Value = "Company"; }).Message);
            Assert.Equal("Property must be either 'Static value' or AD.LDAP_Property", Assert.Throws<Exception>(() => { prm.Value = "Company=c"; }).Message);
        }

        [Fact]
        public void DnToPathKeepsEscapedCommas()
        {
            // The DC parts, joined with dots, form the first segment, and the OU and CN names
            // follow from the top down. The escaped comma stays a literal comma inside the name.
            Assert.Equal("corp.local/Sales/Europe/Lee, Ann", AD.DNtoPath(@"CN=Lee\, Ann,OU=Europe,OU=Sales,DC=corp,DC=local"));
        }

        [Fact]
        public void SidToStringReadsAuthorityBigEndianAndSubAuthoritiesLittleEndian()
        {
            byte[] sid = { 1, 5, 0, 0, 0, 0, 0, 5, 21, 0, 0, 0, 0xE8, 3, 0, 0, 0xD0, 7, 0, 0, 0xB8, 0x0B, 0, 0, 0xF4, 1, 0, 0 };
            Assert.Equal("S-1-5-21-1000-2000-3000-500", AD.SidToString(sid));
        }

        [Fact]
        public void TrimStringToDisplayCutsPast75()
        {
            Assert.Equal(new string('a', 75), Program.TrimStringToDisplay(new string('a', 75)));
            // A string of up to 75 characters is returned unchanged. An 80-character string is cut
            // to 72 characters plus three dots, 75 in all.
            Assert.Equal(new string('b', 72) + "...", Program.TrimStringToDisplay(new string('b', 80)));
        }
    }
}
