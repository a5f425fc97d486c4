/*
 * Writes Active Directory users, groups and directory objects into the Mimerex SQL Server database
 * over one static connection, which ConString must open before any other member is used. Person
 * import runs from ProcessUser to FindPersonId and then to UpdatePerson or CreateNewPerson, both
 * of which end with UpdatePersonCustom and SetPersonCompany. Those steps read PropertyMap, which
 * FillPropertyMap builds once from two defaults and the command-line overrides. Group import uses
 * ProcessRole for the role row, then SetRoleMemberUsers and SetRoleMemberGroups to make the
 * membership tables match lists of ids. RemoveOldUsers, SetPersonManagers and the cache procedures
 * act on the results of a whole run. Asset nodes are found with the Find…Id methods, created with
 * CreateObject and filled by UpdateNodeProps, which stages changed values in a temporary table
 * before logging and writing them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.Data;
using System.Globalization;
using static Mimerex.ImportAD.Util.CmdLine;
using Mimerex.ImportAD.Util;

namespace Mimerex.ImportAD
{
    /// <summary>
    /// All members are static and share Con and the cached maps, so the class holds a single import
    /// session per process.
    /// </summary>
    public class Db
    {
        /// <summary>
        /// Row threshold for the literal INSERT ... VALUES batches. Because of where the counter is
        /// compared and incremented, one statement holds 802 rows in the membership and removal
        /// builders and 801 in SetPersonManagers. Both counts stay under SQL Server's limit of 1000
        /// rows in one VALUES list.
        /// </summary>
        private const int MaxSqlValuesPerInsert = 800;
        /// <summary>
        /// Role behavior whose roles receive every non-guest person in
        /// AddAllUsersToRegisteredUsersGroup. ProcessRole's lookup uses the same number as a
        /// literal to keep such roles out of AD matching.
        /// </summary>
        private const int RegisteredUsersRoleBehavior = 20;

        /// <summary>
        /// The one connection every query here runs on. Session temporary tables such as #ids and
        /// #man exist only on it, so the statements that create, fill, read and drop them must go
        /// through Con within the same call.
        /// </summary>
        private static SqlConnection Con = null;
        private static Dictionary<string, MapElement> PropertyMap = new Dictionary<string, MapElement>();

        /// <summary>
        /// Connection string to Mimerex DB
        /// </summary>
        public static string ConString
        {
            // Only the first assignment has an effect: it creates and opens the connection, and a
            // malformed or unreachable connection string throws here. Later assignments are
            // ignored while Con is set, so the connection cannot be switched during a run.
            set
            {
                if (Con == null)
                {
                    Con = new SqlConnection(value);
                    Con.Open();
                }
            }
        }

        /// <summary>
        /// A value of 0 means the class id has not been loaded yet.
        /// </summary>
        private static int _DefaultComputerClass = 0;
        private static int DefaultComputerClass
        {
            get
            {
                // Loaded on first use and then cached. A NULL or non-int setting falls back to
                // DesktopComputer. Because 0 also marks the value as not loaded, a stored 0 is
                // queried again on every access.
                if (_DefaultComputerClass == 0)
                    using (SqlCommand com = new SqlCommand("select iPropertyValue from tProperty where sProperty='AM.DefaultComputerClass'", Con))
                        _DefaultComputerClass = (com.ExecuteScalar() as int?) ?? (int)AM.Class.DesktopComputer; //5==classId Computers (Počítače)
                return _DefaultComputerClass;
            }
        }

        /// <summary>
        /// Runs the version check on the shared connection, so ConString has to be set first.
        /// errMsg is passed back from that check.
        /// </summary>
        public static bool IsCorrectDatabaseVersion(out string errMsg)
        {
            return MimerexDbVersion.CheckDbVersion(Con, out errMsg);
        }

        /// <summary>
        /// Generates map of mimerex properties and active directory atribute
        /// </summary>
        public static void FillPropertyMap()
        {
            // Defaults: the company is read from the AD attribute Company, and the personal number
            // is static with no value. CreateNewPerson writes that as NULL, and UpdatePerson
            // leaves the column alone. Add throws on a duplicate key, so this method may run only
            // once per process.
            PropertyMap.Add("@company", new MapElement("Company", false));
            PropertyMap.Add("@personalnumber", new MapElement(null, true));

            foreach (KeyValuePair<string, MapElement> element in MapCmdLineParameter.OverrideMap)
            {
                // Assigning through the indexer lets command-line overrides replace either default
                // or add further keys.
                PropertyMap[element.Key] = element.Value;
            }

        }

        /// <summary>
        /// Turns null and empty into DBNull.Value, so the parameter stores NULL rather than empty
        /// text.
        /// </summary>
        private static object StringOrNull(string _str)
        {
            if ((_str == null) || (_str.Length == 0))
                return DBNull.Value;

            return _str;
        }


        /// <summary>
        /// Reads the space-separated list of AD attributes that make up a person's name, defaulting
        /// to cn when the property row is missing. For the value 'givenName sn' it returns two
        /// entries. Consecutive spaces leave empty entries, because Split keeps them.
        /// </summary>
        public static string[] GetPersonNamePattern()
        {
            SqlCommand com = new SqlCommand(@"select isnull((select sPropertyValue from tProperty where sProperty='ImportUsersLDAP.PersonNamePattern'),'cn') as PersonNamePattern", Con);

            string[] propsArray = com.ExecuteScalar().ToString().Split(' ');

            for (int i = 0; i < propsArray.Length; i++)
                propsArray[i] = propsArray[i].Trim();

            return propsArray;
        }


        /// <summary>
        /// Creates new Mimerex user, based on DirectoryEntry properties. Retuns Mimerex person identifier
        /// </summary>
        public static int CreateNewPerson(AdObject de)
        {
            // The column list and the VALUES list are built side by side. Each optional column
            // (locale, portrait and portrait hash) is appended to both in the same order, so any
            // new column must go in at matching positions in both lists.
            string sql = @"INSERT INTO tPerson (
                    dPersonCreated,
                    sPersonAdGuid,
                    sPersonAdName,
                    sPersonLogin,
                    sPersonPhone,
                    sPersonMobile,
                    sPersonEmail,
                    sPersonOffice,
                    sPersonDepartment,
                    sPerson,
                    sPersonWorkPosition,
                    sPersonCountryAbbr,
                    sPersonCountry,
                    iPersonCountryCode,
                    sPersonCity,
                    oPersonSID,
                    dPersonAdCreated,
                    sPersonSID,
                    sPersonAdPath,
                    sPersonPreferredLanguage,
                    sAdDisplayName,
                    bPersonAccountDisabled,
                    bPersonSystem,
                    bHidden,
                    bPersonShared,
                    sPersonPersonalNumber,
                    sFirstName,
                    sLastName,
                    ImportAdLastFound,
                    SamAccountName";
            if (de.LCID > 0)
                sql += ",iPersonLocaleId";

            if (Program.ImportPortraits && de.Portrait != null)
            {
                sql += ",PersonPortrait";
                sql += ",PersonPortraitHash";
            }
            // The disabled flag is written as a literal 1 or 0, and bPersonSystem, bHidden and
            // bPersonShared are fixed at 0. SET @id = SCOPE_IDENTITY() in the same batch returns
            // the new key through the output parameter added below.
            sql += ") VALUES (\r\n" +
            @"                    GETUTCDATE(),
                    @guid,
                    @adname,
                    @login,
                    @phone,
                    @mobile,
                    @email,
                    @office,
                    @dep,
                    @person,
                    @workpos,
                    @countryabbr,
                    @country,
                    @countrycode,
                    @city,
                    @osid,
                    @dcreated,
                    @ssid,
                    @adpath,
                    @preferredLanguage,
                    @sAdDisplayName," +
                    (de.AccountIsDisabled ? "1" : "0") + @",
                    0,
                    0,
                    0,
                    @personalnumber,
                    @firstName,
                    @lastName,
                    GETUTCDATE(),
                    @samAccountName" + (de.LCID > 0 ? ",@lcid" : "") +
                        (Program.ImportPortraits && de.Portrait != null ? ",@PersonPortrait,@PersonPortraitHash)" : ")") +
            @"SET @id = SCOPE_IDENTITY()
";
            int newid = 0;
            using (SqlCommand com = new SqlCommand(sql, Con))
            {
                //prepare paramater for result
                SqlParameter prmNewId = com.Parameters.Add("@id", SqlDbType.Int);
                prmNewId.Direction = ParameterDirection.Output;

                com.Parameters.Add("@guid", SqlDbType.NVarChar, 255).Value = StringOrNull(de.Guid.ToString());
                com.Parameters.Add("@adname", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "cn");
                com.Parameters.Add("@sAdDisplayName", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "DisplayName");
                com.Parameters.Add("@login", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "userPrincipalName");
                com.Parameters.Add("@phone", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "TelephoneNumber");
                com.Parameters.Add("@mobile", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "Mobile");
                com.Parameters.Add("@email", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "mail");
                com.Parameters.Add("@office", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "physicalDeliveryOfficeName");
                com.Parameters.Add("@dep", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "Department");
                com.Parameters.Add("@person", SqlDbType.NVarChar, 255).Value = StringOrNull(de.PersonName);
                com.Parameters.Add("@workpos", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "Title");
                com.Parameters.Add("@countryabbr", SqlDbType.NVarChar, 2).Value = AD.ParamStringOrNull(de, "c");
                com.Parameters.Add("@country", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "co");
                com.Parameters.Add("@countrycode", SqlDbType.Int).Value = de.CountryCode;
                com.Parameters.Add("@city", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "l");
                // objectSid is stored twice: as raw bytes in oPersonSID and as the string from
                // AD.SidToString in sPersonSID.
                com.Parameters.Add("@osid", SqlDbType.Image).Value = de.Properties["objectSid"].Value;
                com.Parameters.Add("@dcreated", SqlDbType.DateTime).Value = AD.ParamDateTimeOrNull(de, "whenCreated", null);
                com.Parameters.Add("@ssid", SqlDbType.NVarChar, 255).Value = AD.SidToString(de.Properties["objectSid"].Value);
                // When ParamStringOrNull returns DBNull.Value, its ToString() is an empty string,
                // so DNtoPath receives "".
                com.Parameters.Add("@adpath", SqlDbType.NVarChar, 1024).Value = AD.DNtoPath(AD.ParamStringOrNull(de, "distinguishedName").ToString());
                com.Parameters.Add("@preferredLanguage", SqlDbType.NVarChar, 2).Value = StringOrNull(de.PreferredLanguage);
                if (de.LCID > 0)
                    com.Parameters.Add("@lcid", SqlDbType.Int).Value = de.LCID;
                if (Program.ImportPortraits && de.Portrait != null)
                {
                    // The VarBinary size is set to the portrait's own length, so the whole image
                    // is sent.
                    com.Parameters.Add("@PersonPortrait", SqlDbType.VarBinary, de.Portrait.Length).Value = de.Portrait;
                    com.Parameters.Add("@PersonPortraitHash", SqlDbType.NVarChar, 255).Value = de.PortraitHash;
                }
                com.Parameters.Add("@firstName", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "GivenName");
                com.Parameters.Add("@lastName", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "sn");
                object val = AD.ParamStringOrNull(de, "sAMaccountName");
                bool isNullOrEmpty = (val == System.DBNull.Value) || String.IsNullOrEmpty((string)val);
                com.Parameters.Add("@samAccountName", SqlDbType.NVarChar, 255).Value = isNullOrEmpty ? val : String.Format("{0}\\{1}", AD.GetNetbiosDomainName(de), val);
                // @company is skipped because SetPersonCompany sets it once the row exists. A
                // static entry binds its literal, or NULL when the literal is null. A non-static
                // entry binds the named AD attribute.
                foreach (KeyValuePair<string, MapElement> item in PropertyMap)
                {
                    if (item.Key == "@company") continue;        //special attribute
                    if (item.Key.Length > "@tPersonCust_".Length && item.Key.Substring(0, "@tPersonCust.".Length) == "@tPersonCust.") continue;    //skip custom properties
                    if (!item.Value.Static)
                        com.Parameters.Add(item.Key, SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, item.Value.Property);
                    else
                        com.Parameters.Add(item.Key, SqlDbType.NVarChar, 255).Value = item.Value.Property ?? (object)DBNull.Value;
                }
                com.ExecuteNonQuery();

                //get result
                newid = (int)prmNewId.Value;

                // Both calls follow the insert because they need the new iPersonId: the
                // custom-column row and the company link are written against it.
                UpdatePersonCustom(newid, de);
                SetPersonCompany(newid, de);
            }
            return newid;
        }

        /// <summary>
        /// Updates existing Mimerex user, based on DirectoryEntry properties.
        /// </summary>
        public static void UpdatePerson(int id, AdObject de)
        {
            // Rewrites the standard AD-derived columns of an existing person and stamps
            // ImportAdLastFound. Columns not listed, such as bHidden, bPersonSystem or
            // bPersonShared, keep their stored values.
            string sql = @"UPDATE tPerson SET 
sPersonAdGuid=@guid,sPersonAdName=@adname,sPersonLogin=@login,sPersonPhone=@phone,
sPersonMobile=@mobile,sPersonEmail=@email,sPersonOffice=@office,sPersonDepartment=@dep,sPerson=@person,
sPersonWorkPosition=@workpos,sPersonCountryAbbr=@countryabbr,sPersonCountry=@country,
iPersonCountryCode=@countrycode,sPersonCity=@city,oPersonSID=@osid,dPersonAdCreated=@dcreated,sPersonSID=@ssid,
sPersonAdPath=@adpath,sPersonPreferredLanguage=@preferredLanguage,sAdDisplayName=@sAdDisplayName,
sFirstName=@firstName, sLastName=@lastName, ImportAdLastFound = GETUTCDATE(), SamAccountName=@samAccountName";
            // With the default static mapping that has no value, the personal number column is not
            // touched. It is written only when a mapping supplies a property.
            if (PropertyMap["@personalnumber"].Property != null)
                sql += ",sPersonPersonalNumber=@personalnumber";
            int lcid = de.LCID;
            // COALESCE keeps a locale that is already stored, so AD fills iPersonLocaleId only
            // while it is NULL. With an LCID of 0 or less the column is not mentioned at all.
            if (lcid > 0)
                sql += ",\r\niPersonLocaleId=COALESCE(iPersonLocaleId, @lcid)";
            if (de.AccountIsDisabled)
                sql += ",\r\nbPersonAccountDisabled=1";
            else
                sql += ",\r\nbPersonAccountDisabled=0";

            // When portrait import is off, or the object has no portrait, the stored picture and
            // hash are kept.
            if (Program.ImportPortraits && de.Portrait != null)
            {
                sql += ",PersonPortrait=@PersonPortrait";
                sql += ",PersonPortraitHash=@PersonPortraitHash";
            }
            // The id is an int, so formatting it into the text adds only digits.
            sql += $" WHERE iPersonId={id}";
            using (SqlCommand com = new SqlCommand(sql, Con))
            {
                Log("Processing standard attributes");
                com.Parameters.Clear();
                com.Parameters.Add("@guid", SqlDbType.NVarChar, 255).Value = StringOrNull(de.Guid.ToString());
                com.Parameters.Add("@adname", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "cn");
                com.Parameters.Add("@sAdDisplayName", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "DisplayName");
                com.Parameters.Add("@login", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "userPrincipalName");
                com.Parameters.Add("@phone", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "TelephoneNumber");
                com.Parameters.Add("@mobile", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "Mobile");
                com.Parameters.Add("@email", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "mail");
                com.Parameters.Add("@office", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "physicalDeliveryOfficeName");
                com.Parameters.Add("@dep", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "Department");
                com.Parameters.Add("@person", SqlDbType.NVarChar, 255).Value = StringOrNull(de.PersonName);
                com.Parameters.Add("@workpos", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "Title");
                com.Parameters.Add("@countryabbr", SqlDbType.NVarChar, 2).Value = AD.ParamStringOrNull(de, "c");
                com.Parameters.Add("@country", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "co");
                com.Parameters.Add("@countrycode", SqlDbType.Int).Value = de.CountryCode;
                com.Parameters.Add("@city", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "l");
                com.Parameters.Add("@osid", SqlDbType.Image).Value = de.Properties["objectSid"].Value;
                com.Parameters.Add("@dcreated", SqlDbType.DateTime).Value = AD.ParamDateTimeOrNull(de, "whenCreated", null);
                com.Parameters.Add("@ssid", SqlDbType.NVarChar, 255).Value = AD.SidToString(de.Properties["objectSid"].Value);
                com.Parameters.Add("@adpath", SqlDbType.NVarChar, 1024).Value = AD.DNtoPath(AD.ParamStringOrNull(de, "distinguishedName").ToString());
                com.Parameters.Add("@preferredLanguage", SqlDbType.NVarChar, 2).Value = StringOrNull(de.PreferredLanguage);
                com.Parameters.Add("@firstName", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "GivenName");
                com.Parameters.Add("@lastName", SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, "sn");
                object val = AD.ParamStringOrNull(de, "sAMaccountName");
                bool isNullOrEmpty = (val == System.DBNull.Value) || String.IsNullOrEmpty((string)val);
                com.Parameters.Add("@samAccountName", SqlDbType.NVarChar, 255).Value = isNullOrEmpty ? val : String.Format("{0}\\{1}", AD.GetNetbiosDomainName(de), val);
                if (Program.ImportPortraits && de.Portrait != null)
                {
                    com.Parameters.Add("@PersonPortrait", SqlDbType.VarBinary, de.Portrait.Length).Value = de.Portrait;
                    com.Parameters.Add("@PersonPortraitHash", SqlDbType.NVarChar, 255).Value = de.PortraitHash;
                }

                Log("Processing mapped attributes");
                // Unlike CreateNewPerson, a static entry with a null property is not bound at all.
                // This matches the SQL text, which references @personalnumber only when its
                // property is non-null.
                foreach (KeyValuePair<string, MapElement> item in PropertyMap)
                {
                    Log("Mapped attr. '{0}'", item.Key);
                    if (item.Key == "@company") continue;        //special attribute
                    if (!item.Value.Static)
                        com.Parameters.Add(item.Key, SqlDbType.NVarChar, 255).Value = AD.ParamStringOrNull(de, item.Value.Property);
                    else if (item.Value.Property != null)
                        com.Parameters.Add(item.Key, SqlDbType.NVarChar, 255).Value = item.Value.Property;
                }

                if (lcid > 0)
                {
                    Log("LCID: {0}", lcid);
                    com.Parameters.Add("@lcid", SqlDbType.Int).Value = lcid;
                }
                Log("Executing query");
                com.ExecuteNonQuery();

                UpdatePersonCustom(id, de);
                SetPersonCompany(id, de);

            }
        }

        /// <summary>
        /// Returns appropriate Mimerex identifier for Active Directory user.
        /// </summary>
        /// <returns>0 == user not found</returns>
        internal static int FindPersonId(AdObject de)
        {
            // Tries three matches in order and stops at the first hit: the AD GUID; then the
            // lowercased DOMAIN\sam against the full login; then sam alone against the login after
            // dbo.fStripDomain. The two fallbacks only consider rows whose sPersonAdGuid is NULL,
            // so a person already linked to an AD object is not claimed by name.
            int id = 0;
            using (SqlCommand com = new SqlCommand("SELECT iPersonId FROM tPerson WHERE sPersonAdGuid=@guid", Con))
            {
                com.Parameters.Add("@guid", SqlDbType.NVarChar, 255).Value = de.Guid.ToString();

                Log("Searching user based GUID...");
                // ExecuteScalar returns null when no row matches, and the as/?? pair turns that
                // into 0, the not-found value.
                id = com.ExecuteScalar() as int? ?? 0;
                
                if (id == 0) // AD doesn't have GUID, try dbo
                {
                    Log("personId=0");
                    com.CommandText = @"SELECT iPersonId FROM tPerson WHERE lower(sPersonLogin)=@login and sPersonAdGuid is null";
                    Log("Searching user based FullLogin...");
                    com.Parameters.Clear();
                    com.Parameters.Add("login", SqlDbType.NVarChar, 255).Value = String.Format("{0}\\{1}", AD.GetNetbiosDomainName(de).ToLower(), de.Properties["sAMaccountName"].Value.ToString().ToLower());
                    id = com.ExecuteScalar() as int? ?? 0;
                }

                if (id == 0)
                {
                    Log("personId=0");
                    com.CommandText = @"SELECT iPersonId FROM tPerson WHERE lower(dbo.fStripDomain(sPersonLogin))=@login and sPersonAdGuid is null";
                    Log("Searching user based Login...");
                    com.Parameters.Clear();
                    com.Parameters.Add("login", SqlDbType.NVarChar, 255).Value = de.Properties["sAMaccountName"].Value.ToString().ToLower();
                    id = com.ExecuteScalar() as int? ?? 0;
                }
            }
            Log("PersonId={0}", id);
            return id;
        }



        /// <summary>
        /// Sets user's company
        /// </summary>
        private static void SetPersonCompany(int personId, AdObject de)
        {
            // company stays null when the @company entry is static with no value, and the person's
            // account is then left as it is. A non-static entry yields the AD value or DBNull, and
            // a static one with a value yields that literal.
            object company = null;
            foreach (var item in PropertyMap)
            {
                if (item.Key == "@company")
                {
                    if (!item.Value.Static)
                        company = AD.ParamStringOrNull(de, item.Value.Property);
                    else
                        if (item.Value.Property == null) break; else
                        {
                            company = item.Value.Property;
                            break;
                        }
                }
            }
            if (company == null) return;

            using (SqlCommand com = new SqlCommand("", Con))
            {
                object companyId = null;
                // DBNull skips the lookup and later clears liAccountId. Any other value is matched
                // without regard to case by lowercasing both sides.
                if (company != System.DBNull.Value)
                {
                    com.CommandText = @"select iAccountId from tAccount where lower(sAccount)=@company";
                    com.Parameters.Add("company", SqlDbType.NVarChar, 255).Value = company.ToString().ToLower();
                    companyId = com.ExecuteScalar();
                }
                else
                    companyId = DBNull.Value;

                // ExecuteScalar gives null only when no account name matched, so a new tAccount
                // row is created with the system person (bPersonSystem=1) recorded as creator.
                // scope_identity in the same batch returns its id.
                if (companyId == null)
                {
                    com.CommandText = @"insert into tAccount (sAccount,dCreated,liCreatedPersonId)
select @account, getutcdate(), iPersonId
from tPerson
where bPersonSystem=1
select scope_identity()";
                    com.Parameters.Clear();
                    com.Parameters.Add("account", SqlDbType.NVarChar, 255).Value = company;
                    companyId = com.ExecuteScalar();
                }

                // The isnull(...,0) comparison skips the write when the link is unchanged,
                // including when the old and new values are both NULL. For example, a stored
                // account 7 and a new value 7 cause no update.
                com.CommandText = @"update tPerson 
set liAccountId=@accountId 
where iPersonId=@personId 
    and isnull(liAccountId,0)!=isnull(@accountId,0)";
                com.Parameters.Clear();
                com.Parameters.Add("accountId", SqlDbType.Int).Value = companyId;
                com.Parameters.Add("personId", SqlDbType.Int).Value = personId;
                com.ExecuteScalar();
            }

        }


        /// <summary>
        /// Maps INFORMATION_SCHEMA DATA_TYPE names from GetCustomPropertyMap to parameter types.
        /// Any other type name, such as varchar or date, is bound as NVarChar.
        /// </summary>
        private static SqlDbType ParseDbType(string sType)
        {
            switch (sType)
            {
                case "nvarchar": return SqlDbType.NVarChar;
                case "bit": return SqlDbType.Bit;
                case "int": return SqlDbType.Int;
                case "float": return SqlDbType.Float;
                case "datetime": return SqlDbType.DateTime;
                default: return SqlDbType.NVarChar;
            }
        }

        /// <summary>
        /// Converts a literal from the map to the parameter's type, using fallbacks instead of
        /// exceptions. A bit accepts only 0 or 1 and is false otherwise; int and float give 0 when
        /// parsing fails, and a date gives null. Numbers and dates are parsed with the current
        /// culture of the process.
        /// </summary>
        public static object ParseStaticProperty(string property, SqlDbType paramType)
        {
            int nInt;
            switch (paramType)
            {
                case SqlDbType.NVarChar:
                    return property;
                case SqlDbType.Bit:
                    if (int.TryParse(property, out nInt))
                        if (nInt == 0 || nInt == 1)
                            return (nInt == 0) ? false : true;
                    return false;
                case SqlDbType.Int:
                    if (int.TryParse(property, out nInt))
                        return nInt;
                    return 0;
                case SqlDbType.Float:
                    double nFloat;
                    if (double.TryParse(property, out nFloat))
                        return nFloat;
                    return 0;
                case SqlDbType.DateTime:
                    DateTime nDateTime;
                    if (DateTime.TryParse(property, out nDateTime))
                        return nDateTime;
                    return null;
            }
            return null;
        }


        /// <summary>
        /// Reads the attribute with the AD helper that fits the column type. Only the five types
        /// ParseDbType can return are handled, and any other type yields null. A DBNull result is
        /// logged together with the raw attribute value before NULL is written.
        /// </summary>
        public static object ParseADProperty(string property, SqlDbType paramType, AdObject de)
        {
            object val = null;
            switch (paramType)
            {
                case SqlDbType.NVarChar:
                    val = AD.ParamStringOrNull(de, property);
                    break;
                case SqlDbType.Bit:
                    val = AD.ParamBoolOrNull(de, property);
                    break;
                case SqlDbType.Int:
                    val = AD.ParamIntOrNull(de, property);
                    break;
                case SqlDbType.Float:
                    val = AD.ParamFloatOrNull(de, property);
                    break;
                case SqlDbType.DateTime:
                    val = AD.ParamDateTimeOrNull(de, property, null);
                    break;
            }
            if (val == DBNull.Value)
                Log($"Person {de.Name}, col {property}: bad value '{de.Properties[property].Value}', writing NULL");
            return val;
        }

        /// <summary>
        /// Updates extended table for domain user
        /// </summary>
        /// <param name="personId">custom identifier for user</param>
        public static void UpdatePersonCustom(int personId, AdObject de)
        {
            // Builds one UPDATE of tPersonCust from the map entries whose key starts with
            // @tPersonCust_, each one becoming col=@key. Because this is only an UPDATE, a person
            // without a tPersonCust row gets nothing written. A mapped key whose column is missing
            // from GetCustomPropertyMap makes the dictionary lookup throw KeyNotFoundException.
            string sqlupd = "";
            Dictionary<string, string> customPropertyMap = GetCustomPropertyMap();
            using (SqlCommand com = new SqlCommand())
            {
                com.Connection = Con;
                foreach (var item in PropertyMap)
                {
                    if (item.Key.Length < "@tPersonCust_".Length ||
                        !(item.Key.Substring(0, "@tPersonCust_".Length) == "@tPersonCust_"))
                    {
                        continue; //not a custom property
                    }
                    SqlDbType paramType = ParseDbType(customPropertyMap[item.Key]);
                    // The Substring skips the '@' plus the 12-character prefix, so
                    // @tPersonCust_Region yields "Region=@tPersonCust_Region,".
                    sqlupd += $"{item.Key.Substring("tPersonCust_".Length + 1)}={item.Key},";
                    // Every custom parameter is declared with size 255 whatever its type. A static
                    // entry with a null literal binds DBNull.
                    if (!item.Value.Static)
                        com.Parameters.Add(item.Key, paramType, 255).Value = ParseADProperty(item.Value.Property, paramType, de);
                    else
                        com.Parameters.Add(item.Key, paramType, 255).Value = (item.Value.Property == null) ? DBNull.Value : ParseStaticProperty(item.Value.Property, paramType);
                }
                sqlupd = sqlupd.TrimEnd(',');
                // With no custom entries, the trim leaves an empty string and the method returns
                // before any SQL is built.
                if (sqlupd.Length == 0) return; //no properties to update

                com.CommandText = string.Format(@"update tPersonCust set 
{0}     
where liPersonId = " + personId.ToString(), sqlupd);
                com.ExecuteNonQuery();
            }

        }


        private static Dictionary<string, string> _CustomPropertyMap = null;
        public static Dictionary<string, string> GetCustomPropertyMap()
        {
            if (_CustomPropertyMap != null)
                return _CustomPropertyMap;

            _CustomPropertyMap = new Dictionary<string, string>();
            string sql = @"SELECT 
tColumn.iColumnId, tColumn.sTable, tColumn.sColumn, tColumn.sTitle, tColumn.Multiline, tColumn.mDescription, INFORMATION_SCHEMA.COLUMNS.DATA_TYPE AS sType, 
INFORMATION_SCHEMA.COLUMNS.CHARACTER_MAXIMUM_LENGTH AS nLength, 
CAST(CASE WHEN IS_NULLABLE = 'YES' THEN 1 WHEN IS_NULLABLE = 'NO' THEN 0 ELSE NULL END AS bit) AS bNull, tColumn.bUseColumnValue, 
tColumn.nOrder 
FROM tColumn INNER JOIN 
INFORMATION_SCHEMA.COLUMNS ON INFORMATION_SCHEMA.COLUMNS.TABLE_NAME = tColumn.sTable AND 
INFORMATION_SCHEMA.COLUMNS.COLUMN_NAME = tColumn.sColumn 
WHERE (tColumn.sTable = 'tPersonCust') AND (tColumn.Removed IS NULL)
AND NOT (INFORMATION_SCHEMA.COLUMNS.DATA_TYPE = 'int' AND bUseColumnValue = 1)";
            using (SqlCommand com = new SqlCommand(sql, Con))
            using (SqlDataReader dr = com.ExecuteReader())
            {
                while (dr.Read())
                {
                    _CustomPropertyMap.Add("@tPersonCust_" + dr["sColumn"].ToString(), dr["sType"].ToString());
                }
            }
            return _CustomPropertyMap;
        }


        /// <summary>
        /// Both overloads forward to Program.Log, so the messages from this class go to the
        /// program's log.
        /// </summary>
        static void Log(string text, params object[] args)
        {
            Program.Log(text, args);
        }

        static void Log(string text)
        {
            Program.Log(text);
        }


        /// <summary>
        /// A positive id from FindPersonId means an update; otherwise a new person is inserted.
        /// Either way the returned value is the person's iPersonId.
        /// </summary>
        internal static int ProcessUser(AdObject de)
        {
            int personId = FindPersonId(de);
            if (personId > 0)
            {
                Db.UpdatePerson(personId, de);
            }
            else
            {
                personId = Db.CreateNewPerson(de);
            }
            return personId;
        }


        internal static int ProcessRole(AdObject de)
        {
            // A group counts as a distribution group when groupType is present and its high bit
            // 0x80000000, the AD security-enabled flag, is clear. A missing or non-int groupType
            // counts as not a distribution group.
            bool isDistributionGroup()
            {
                int? groupType = de.Properties["groupType"].Value as int?;
                return groupType != null && (groupType & unchecked((int)0x80000000)) == 0;
            }
            string guid = de.Guid.ToString();
            string role = de.Properties["cn"].Value.ToString();
            Log(String.Format("GUID: {0}, CN: {1}", guid, role));

            int iRoleID = 0;
            // Matches by AD GUID, or by name for roles not yet linked to AD. Everyone roles and
            // behavior-20 roles are never picked, so an AD group with the same name does not
            // overwrite them. TOP 1 takes a single row when several match.
            using (SqlCommand com = new SqlCommand("SELECT TOP 1 iRoleId FROM tRole WHERE \r\n                ((sRoleAdGuid=@guid) OR (sRoleAdGuid is null and sRole=@role)) \r\n                and bRoleEveryone=0 and RoleBehaviorId!=20", Con))
            {
                com.Parameters.Add("@guid", SqlDbType.NVarChar, 255).Value = guid;
                com.Parameters.Add("@role", SqlDbType.NVarChar, 255).Value = role;

                Log("Searching for role in DB");
                iRoleID = com.ExecuteScalar() as int? ?? 0;

                com.Parameters.Clear();
                if (iRoleID == 0)
                {
                    // A bare row is inserted first, and the update below fills in its name and
                    // GUID. scope_identity runs in the insert's batch, the scope it reads.
                    com.CommandText = @"insert into tRole (dRoleCreated,bRoleEveryone) values (GETUTCDATE(),0)
select scope_identity()";
                    // scope_identity returns a numeric value, which ExecuteScalar hands back as
                    // decimal. That is why the id is parsed from text instead of cast with as
                    // int?.
                    iRoleID = int.Parse(com.ExecuteScalar().ToString());
                    Log(String.Format("Role not exists...creating new. ID: {0}", iRoleID));
                }
                else
                {
                    Log(String.Format("Role exists with ID: {0}", iRoleID));
                }
                Log("Updating role name and guid");
                // The same update runs for new and existing roles. It refreshes name, GUID,
                // description, group kind, path, mail and AD creation time, and stamps LastImport.
                com.CommandText = @"update tRole set
                                        sRoleAdGuid = @guid,
	                                    sRole = @role,
	                                    sDesc = @Description,
	                                    AdDistributionGroup = @DistributionGroup,
	                                    AdPath = @AdPath,
	                                    DistributionEmail = @DistributionEmail,
	                                    LastImport = GETUTCDATE(),
	                                    AdCreated = @AdCreated
                                    where iRoleId = @roleid";
                com.Parameters.Add("@guid", SqlDbType.NVarChar, 255).Value = guid;
                com.Parameters.Add("@role", SqlDbType.NVarChar, 255).Value = role;
                com.Parameters.Add("@roleid", SqlDbType.Int).Value = iRoleID;
                com.Parameters.AddWithValue("@Description", AD.ParamStringOrNull(de, "description"));
                com.Parameters.AddWithValue("@DistributionGroup", isDistributionGroup());
                com.Parameters.AddWithValue("@AdPath", AD.DNtoPath(AD.ParamStringOrNull(de, "distinguishedName").ToString()));
                com.Parameters.AddWithValue("@DistributionEmail", AD.ParamStringOrNull(de, "mail"));
                com.Parameters.AddWithValue("@AdCreated", AD.ParamDateTimeOrNull(de, "whenCreated", null));
                com.ExecuteNonQuery();


            }
            return iRoleID;
        }

        /// <summary>
        /// Consider that Users memberships are stored in a separate table tRolePerson. In tRole table is only stored if users group is EveryOne, and UsersGroupType (in properties).
        /// Also consider that AD user can have membership for one group defined two-times: UserMemberOff(liMemberOf), PrimaryGroup. But we should not create two memberships...
        /// </summary>
        internal static void SetRoleMemberUsers(int roleId, List<int> memberUsers)
        {
            Log("Entered, roleID: {0}, memberUsers count: {1}", roleId, memberUsers.Count);

            // The ids travel as literal VALUES rows into the session table #ids, which has a
            // primary key, so the list must not repeat an id; a repeated id makes the batch fail.
            // With an empty list only the CREATE runs, and #ids stays empty.
            string cmd = "create table #ids (id int primary key)";
            int i = 0;
            foreach (int id in memberUsers)
            {
                if (i == 0)
                    cmd += "\r\ninsert #ids (id) values ";
                cmd += String.Format("({0}),", id);
                // i counts the rows in the open INSERT. Resetting it to 0 makes the next id start
                // a new "insert #ids" statement on a fresh line.
                if (i++ > MaxSqlValuesPerInsert)
                {
                    cmd = cmd.TrimEnd(',');
                    cmd += "\r\n";
                    i = 0;
                }
            }
            cmd = cmd.TrimEnd(',');
            using (SqlCommand com = new SqlCommand())
            {
                com.Connection = Con;

                Log("Inserting {0} memeber users to #ids", memberUsers.Count);
                com.CommandText = cmd;
                com.ExecuteNonQuery();
                // @roleId is added only after the CREATE batch has run, since that batch takes no
                // parameters.
                com.Parameters.Add("@roleId", SqlDbType.Int).Value = roleId;

                //insert new members
                int changes = 0;
                // The log insert comes first because it uses the same NOT EXISTS test as the
                // membership insert; once the rows exist, that test would no longer find them to
                // log. Additions are logged with MemberTypeId 1 and OperationId 1, and the member
                // is named by sPerson or, when that is empty, by its SID.
                if (memberUsers.Count > 0)
                {
                    Log("Inserting new members");
                    com.CommandText = @"insert into RoleMembershipLog([TimeStamp], MemberTypeId, Member, OperationId, [Group], ModifiedBy)
select GETUTCDATE(), 1, case when isnull(p.sPerson,'')= '' then p.sPersonSID else p.sPerson end, 1, isnull(r.sRole,''), (select sPerson from tPerson where bPersonSystem=1)
from tPerson as p
    join tRole r on r.iRoleId=@roleId
    join #ids ids on ids.id=p.iPersonId
where not exists(select 1 from tRolePerson where liRolePersonRoleId=r.iRoleId
        and liRolePersonPersonId=p.iPersonId and liRolePersonIncludedRoleId is null);

insert into tRolePerson(liRolePersonRoleId, liRolePersonPersonId)
select r.iRoleId, p.iPersonId
from tPerson as p
    join tRole as r on r.iRoleId=@roleId
    join #ids ids on ids.id=p.iPersonId
where not exists(select 1 from tRolePerson where liRolePersonRoleId=r.iRoleId
        and liRolePersonPersonId=p.iPersonId and liRolePersonIncludedRoleId is null)";
                    changes = com.ExecuteNonQuery();
                    Log("{0} new members added", changes);
                }

                //delete old members
                Log("Removing old members");
                // This step runs even for an empty list, so an empty memberUsers removes every
                // direct member of the role. Only rows with liRolePersonIncludedRoleId NULL are
                // touched, which leaves memberships that come through included roles. Removals are
                // logged with OperationId 2 before the delete, because afterwards the join would
                // find nothing.
                com.CommandText = @"insert into RoleMembershipLog([TimeStamp], MemberTypeId, Member, OperationId, [Group], ModifiedBy)
select GETUTCDATE(), 1, case when isnull(P.sPerson,'') = '' then P.sPersonSID else P.sPerson end, 2, isnull(R.sRole,''), (select sPerson from tPerson where bPersonSystem=1)
from tRolePerson RP
    join tRole R on R.iRoleId = RP.liRolePersonRoleId and R.iRoleId=@roleId
    join tPerson P on P.iPersonId = RP.liRolePersonPersonId
    left join #ids ids on ids.id=P.iPersonId
where RP.liRolePersonIncludedRoleId is null
    and ids.id is null;

delete from rp
from tRolePerson rp
    left join #ids ids on ids.id=rp.liRolePersonPersonId
where liRolePersonRoleId=@roleId
    and liRolePersonIncludedRoleId is null
    and ids.id is null";
                changes = com.ExecuteNonQuery();
                Log("{0} members were deleted", changes);

                //drop #ids table
                com.CommandText = "drop table #ids";
                // Parameters are cleared so that @roleId is not sent with the DROP. Dropping frees
                // the name #ids for the next call on this connection.
                com.Parameters.Clear();
                com.ExecuteNonQuery();

                Log("Return");
            }
        }

        /// <summary>
        /// Sets member roles of a role
        /// </summary>        
        /// <param name="roleId">The role identifier</param>
        /// <param name="memberRoles">The identifiers of member roles</param>
        internal static void SetRoleMemberGroups(int roleId, List<int> memberRoles)
        {
            // Uses the same #ids approach as SetRoleMemberUsers, applied to tRoleRole. Here the
            // ids are member role ids and log rows use MemberTypeId 2. The delete has no
            // included-role filter, so every tRoleRole row of this role whose member is not in the
            // list is removed.
            Log("Entered, roleID: {0}, memberRoles count: {1}", roleId, memberRoles.Count);

            string cmd = "create table #ids (id int primary key)";
            int i = 0;
            foreach (int id in memberRoles)
            {
                if (i == 0)
                    cmd += "\r\ninsert #ids (id) values ";
                cmd += String.Format("({0}),", id);
                if (i++ > MaxSqlValuesPerInsert)
                {
                    cmd = cmd.TrimEnd(',');
                    cmd += "\r\n";
                    i = 0;
                }
            }
            cmd = cmd.TrimEnd(',');
            using (SqlCommand com = new SqlCommand())
            {
                com.Connection = Con;

                Log("Inserting {0} memeber roles to #ids", memberRoles.Count);
                com.CommandText = cmd;
                com.ExecuteNonQuery();
                com.Parameters.Add("@roleId", SqlDbType.Int).Value = roleId;
                //insert new members
                int changes = 0;
                // An empty list skips the insert but still reaches the delete below, which then
                // removes all member roles of this role.
                if (memberRoles.Count > 0)
                {
                    Log("Inserting new members");
                    com.CommandText = @"insert into RoleMembershipLog([TimeStamp], MemberTypeId, Member, OperationId, [Group], ModifiedBy)
select GETUTCDATE(), 2, isnull(r2.sRole,''), 1, isnull(r.sRole,''), (select sPerson from tPerson where bPersonSystem=1)
from tRole as r2
    join tRole as r on r.iRoleId=@roleId
    join #ids ids on ids.id=r2.iRoleId
where not exists(select 1 from tRoleRole where liRoleRoleRoleId=r.iRoleId and liRoleRoleMemberRoleId=r2.iRoleId);

insert into tRoleRole(liRoleRoleRoleId, liRoleRoleMemberRoleId)
select @roleId, r2.iRoleId
from tRole as r2
    join tRole as r on r.iRoleId=@roleId
    join #ids ids on ids.id=r2.iRoleId
where not exists(select 1 from tRoleRole where liRoleRoleRoleId=r.iRoleId and liRoleRoleMemberRoleId=r2.iRoleId)";
                    changes = com.ExecuteNonQuery();
                    Log("{0} new members added", changes);
                }

                //delete old members
                Log("Removing old members");
                // Removals are logged before they are deleted, since after the delete the join
                // would return no rows to log.
                com.CommandText = @"insert into RoleMembershipLog([TimeStamp], MemberTypeId, Member, OperationId, [Group], ModifiedBy)
select GETUTCDATE(), 2, isnull(MEM.sRole,''), 2, isnull(R.sRole,''), (select sPerson from tPerson where bPersonSystem=1)
from tRoleRole RR
    join tRole R on R.iRoleId = RR.liRoleRoleRoleId and R.iRoleId=@roleId
    join tRole MEM on MEM.iRoleId = RR.liRoleRoleMemberRoleId
    left join #ids ids on ids.id=MEM.iRoleId
where ids.id is null

delete from rr
from tRoleRole rr
    left join #ids ids on ids.id=rr.liRoleRoleMemberRoleId
where rr.liRoleRoleRoleId=@roleId
    and ids.id is null";
                changes = com.ExecuteNonQuery();
                Log("{0} members were deleted", changes);

                //drop #ids table
                com.CommandText = "drop table #ids";
                com.Parameters.Clear();
                com.ExecuteNonQuery();

                Log("Return");
            }
        }

        /// <summary>
        /// Sets dPersonRemoved on AD-linked persons whose id is not among the values of
        /// processedUsers; the dictionary keys are not used. Only non-system, non-guest persons
        /// with PersonBehaviorId 1 that are not yet marked qualify. An empty dictionary marks every
        /// such person, and two keys that share one id break the #ids primary key.
        /// </summary>
        internal static void RemoveOldUsers(Dictionary<string, int> processedUsers)
        {
            Log("Entered");

            string cmd = "create table #ids (id int primary key)";
            int i = 0;
            foreach (int id in processedUsers.Values)
            {
                if (i == 0)
                    cmd += "\r\ninsert #ids (id) values ";
                cmd += String.Format("({0}),", id);
                if (i++ > MaxSqlValuesPerInsert)
                {
                    cmd = cmd.TrimEnd(',');
                    cmd += "\r\n";
                    i = 0;
                }
            }
            cmd = cmd.TrimEnd(',');
            using (SqlCommand comm = new SqlCommand())
            {
                comm.Connection = Con;

                Log("Inserting {0} memeber users to #ids", processedUsers.Count);
                comm.CommandText = cmd;
                comm.ExecuteNonQuery();
                // dPersonRemoved IS NULL is required, so persons already marked keep their
                // original removal time.
                comm.CommandText = @"UPDATE p 
SET dPersonRemoved = GETUTCDATE()
FROM tPerson p
    left join #ids ids on ids.id=p.iPersonId
WHERE bPersonSystem=0 
    AND bPersonGuest=0 
    AND PersonBehaviorId=1 
    AND sPersonAdGuid IS NOT NULL
    AND ids.id IS NULL
    AND dPersonRemoved IS NULL";
                int rowsAffected = comm.ExecuteNonQuery();
                Log("{0} users were removed", rowsAffected);
            }
            Log("End");
        }

        /// <summary>
        /// Adds every non-guest person to each role that has the registered-users behavior. Pairs
        /// that already have any tRolePerson row, including rows that come from included roles, are
        /// skipped. Candidates are first collected in a table variable and then inserted in one
        /// statement.
        /// </summary>
        internal static void AddAllUsersToRegisteredUsersGroup()
        {
            Log("Adding users to 'Registered Users' group...");
            using (SqlCommand comm = new SqlCommand(@"declare @mem table (RoleId int, PersonId int)
insert into @mem (RoleId,PersonId)
SELECT r.iRoleId, p.iPersonId
FROM tRole AS r
    CROSS JOIN tPerson AS p
WHERE r.RoleBehaviorId=@registeredUsers
    AND NOT EXISTS(SELECT 1 FROM tRolePerson WHERE liRolePersonRoleId=r.iRoleId AND liRolePersonPersonId=p.iPersonId)
    AND p.bPersonGuest = 0
INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId)
select RoleId,PersonId from @mem;", Con))
            {
                comm.Parameters.AddWithValue("@registeredUsers", RegisteredUsersRoleBehavior);

                int changes = comm.ExecuteNonQuery();
                Log(String.Format("Added {0} people to 'Registered Users'", changes));
            }
        }

        internal static void UpdatePersonManagerCache()
        {
            // Calls the parameterless stored procedure on the shared connection and reads no
            // result. The command keeps SqlCommand's default 30-second timeout.
            using (SqlCommand comm = new SqlCommand("spUpdatePersonManager", Con))
            {
                comm.CommandType = CommandType.StoredProcedure;
                comm.ExecuteNonQuery();
            }
        }

        internal static void UpdateSectionsRightsCache()
        {
            // Same pattern as UpdatePersonManagerCache, for the section-rights procedure.
            using (SqlCommand comm = new SqlCommand("spUpdateHdSectionRightsCache", Con))
            {
                comm.CommandType = CommandType.StoredProcedure;
                comm.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Update group in group membership view (intenstive operation)
        /// </summary>
        internal static void UpdateGroupInGroupMembership()
        {
            // Runs the membership refresh procedure with no parameters and the default command
            // timeout, and waits for it to finish.
            Log("Updating groups in groups membership...");
            using (SqlCommand comm = new SqlCommand("spRefreshRolePersonMembership", Con))
            {
                comm.CommandType = CommandType.StoredProcedure;
                comm.ExecuteNonQuery();
            }
            Log("return");
        }

        internal static void GetTrustedDomainInfo(KnownDomain knownDomain)
        {
            Log("Reading domain info from DB for: " + knownDomain.FQDN);

            // Takes the row with the lowest Order for the domain, comparing names in lowercase.
            // With no row, the KnownDomain's Hostname and Skip stay as they were. Skip is cast
            // directly, so that column must not be NULL.
            using (SqlCommand comm = new SqlCommand("select top 1 Hostname,Skip from AdTrustedDomain where lower(DomainName)=@fqdn order by [Order]", Con))
            {
                comm.Parameters.Add("fqdn", SqlDbType.NVarChar, 255).Value = knownDomain.FQDN.ToLower();
                using (SqlDataReader dr = comm.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        string Hostname = dr["Hostname"].ToString();
                        bool Skip = (bool)dr["Skip"];
                        Log(String.Format("Found domaindef: {0}: {1} | {2}", knownDomain.FQDN, Hostname, Skip));
                        knownDomain.Hostname = Hostname;
                        knownDomain.Skip = Skip;
                    }
                }
            }
            Log("return");
        }

        /// <summary>
        /// Returns the first visible node of class AdLoadFolder and creates one when none exists.
        /// The new node takes its name and class from vClass and an icon looked up by a fixed uid,
        /// and gets a tblNodeParent row that points to itself.
        /// </summary>
        public static int GetAdImportFolderNodeId()
        {
            Log("Finding AdImportedFolderNodeId...");
            int nodeID = 0;
            using (SqlCommand comm = new SqlCommand("select top 1 intNodeId from tblNode where bolHidden=0 and lintClassId=@classId", Con))
            {
                comm.Parameters.Add("classId", SqlDbType.Int).Value = AM.Class.AdLoadFolder;
                nodeID = comm.ExecuteScalar() as int? ?? 0;

                //if preferences folder doesn't found create it...
                if (nodeID == 0)
                {
                    Log("AdImportedFolderNodeId not found, creating new folder...");
                    comm.CommandText = @"
declare @newid int
insert into tblNode (lintIconId,intState,txtName,bolHidden,lintClassId,bolAutoUpdate,bolIgnoreDifferences,txtPath)
select (select intIconId from tblIcon where uid=107), 0, txtClass, 0, intClassId, 0, 0, '' from vClass where intClassId=@classId
select @newid=scope_identity()
insert into tblNodeParent (lintNodeId, lintParentNodeId) values (@newid,@newid)
select @newid";
                    // select @newid returns an int, so here the as int? cast works, unlike with a
                    // bare scope_identity.
                    nodeID = comm.ExecuteScalar() as int? ?? 0;
                }
            }

            Log("returning AdImportedFolderNodeId={0}", nodeID);
            return nodeID;
        }


        /// <summary>
        /// updates properties
        /// </summary>
        /// <param name="de">object</param>
        /// <param name="nodeId">node to update</param>
        /// <param name="inclKey">if true, compares key property as well</param>
        public static void UpdateNodeProps(AdObject de, int nodeId, bool inclKey)
        {
            // Does nothing for a non-positive node id or a null object.
            if (nodeId <= 0 || de == null) return;

            // Loads the node's own properties (ParentNodeId NULL) that tblADMap links to AD
            // attributes for the node's class. Without inclKey, key-attribute rows (bolKey=1) are
            // left out and keep their stored values.
            using (SqlCommand comm = new SqlCommand(String.Format(@"select 
    p.intPropertyId, 
    k.KindDataTypeId,
    m.txtADAttr,
    p.bolInheritable,
    p.txtValue
from tblNode n
    join tblProperty p on p.lintNodeId=n.intNodeId
    join tblKind k on k.intKindId=p.lintKindId and p.ParentNodeId is null
    join tblADMap m on m.lintKindId=p.lintKindId and m.lintClassId=n.lintClassId{0}
where p.lintNodeId=@nodeId", (inclKey) ? "" : " and m.bolKey=0"), Con))
            {
                //read properties to set
                comm.Parameters.Add("nodeId", SqlDbType.Int).Value = nodeId;
                // The rows are buffered in a DataTable so the connection is free for the per-row
                // inserts; an open SqlDataReader on the same connection would block further
                // commands unless MARS is enabled.
                DataTable tbl = new DataTable();
                using (SqlDataAdapter da = new SqlDataAdapter(comm))
                    da.Fill(tbl);

                //get enabled/disabled strings
                comm.CommandText = @"SELECT txtValue from tblKindValue where lintKindId = (select intKindId from tblKind where intKindCode = 144) and KindValueBehaviorId = 1";
                // Two display strings for kind code 144 are read: behavior 1 into enabled and
                // behavior 0 into disabled. The userAccountControl branch below chooses between
                // them.
                string enabled = comm.ExecuteScalar() as string;
                comm.CommandText = @"SELECT txtValue from tblKindValue where lintKindId = (select intKindId from tblKind where intKindCode = 144) and KindValueBehaviorId = 0";
                string disabled = comm.ExecuteScalar() as string;

                //create table
                comm.CommandText = "CREATE TABLE ##tmp(id int primary key, val nvarchar(255) collate database_default, inherit bit)";
                comm.ExecuteNonQuery();

                //insert rows to table, prepare parameters
                comm.Parameters.Clear();
                // The parameters are declared once and only their values change from row to row.
                comm.Parameters.Add("@propId", SqlDbType.Int);
                comm.Parameters.Add("@value", SqlDbType.NVarChar, 255);
                comm.Parameters.Add("@inh", SqlDbType.Bit);
                foreach (DataRow row in tbl.Rows)
                {
                    // The insert text is set again for each row because the lastFound branch
                    // replaces it with its own statement.
                    comm.CommandText = "INSERT INTO ##tmp (id, val, inherit) VALUES (@propId, @value, @inh)";

                    //properties
                    int propId = (row["intPropertyId"] as int?) ?? 0;
                    // A NULL KindDataTypeId becomes 1, which falls through to the plain-string
                    // branch; 2 selects date handling and 3 float handling.
                    int propKind = (row["KindDataTypeId"] as int?) ?? 1;
                    string propAttr = row["txtADAttr"].ToString();
                    bool inher = (row["bolInheritable"] as bool?) ?? false;
                    // A NULL txtValue becomes empty text, so a NULL stored value and an empty new
                    // value compare equal and are not rewritten.
                    string OldVal = row["txtValue"].ToString();
                    Log("PropertyId: {0}, AdAttr: {1}, Inherit: {2}", propId, propAttr, inher);

                    string NewVal = "";
                    // sAMAccountNameWithDomain is not an AD attribute. Its value is DOMAIN\sam, or
                    // empty when sAMaccountName is empty.
                    if (propAttr == "sAMAccountNameWithDomain")
                    {
                        propAttr = "sAMaccountName";
                        NewVal = AD.ParamStringOrEmpty(de, propAttr);
                        if (NewVal.Length > 0)
                            NewVal = String.Format("{0}\\{1}", AD.GetNetbiosDomainName(de), NewVal);
                    }
                    else
                    if (propAttr == "userAccountControl")
                    {

                        try
                        {
                            // Bit 0x0002 set selects the enabled string and bit clear selects
                            // disabled. A missing or non-int value throws on the cast and also
                            // ends up as disabled.
                            NewVal = (((int)de.Properties["userAccountControl"].Value & 0x0002) == 0x0002) ? enabled : disabled;
                        }
                        catch (Exception)
                        {
                            NewVal = disabled;
                        }
                    }
                    else
                    {
                        if (propAttr == "lastFound")
                        {
                            // lastFound gets today's UTC date, built on the server as day, month
                            // and year joined by '. ' without zero padding. This branch leaves
                            // NewVal empty and @value is bound but unused. It is written on every
                            // run because the change test below always lets lastFound through.
                            comm.CommandText = @"declare @d datetime=getutcdate(), @val nvarchar(255)
set @val=cast(datepart(d,@d) as nvarchar)+'. '+cast(datepart(m,@d) as nvarchar)+'. '+cast(datepart(yy,@d) as nvarchar)
INSERT INTO ##tmp (id, val, inherit) VALUES (@propId, @val, @inh)";
                        }
                        else
                        {
                            if (propAttr == "Mimerex.computerName")
                            {
                                // The value is cn, with a dot and the domain FQDN appended when
                                // the SiteNameWithDomain setting is on. That setting is queried
                                // again for each such property.
                                propAttr = "cn";
                                NewVal = AD.ParamStringOrEmpty(de, propAttr);
                                if (IsNameWithDomain() && NewVal.Length > 0)
                                    NewVal = String.Format("{0}.{1}", NewVal, AD.GetFQDN(de));
                            }
                            else if (propKind == 2)//if it's a Date property
                            {
                                NewVal = AD.ParamStringOrEmpty(de, propAttr);

                                //we're using date only (Mimerex doesnt use Time), and Mimerex's datetype has min limit year 1900
                                object date = AD.ParamDateTimeOrNull(de, propAttr, AD.DateTimeFormat);
                                if (date != DBNull.Value && ((DateTime)date) < new DateTime(1900, 1, 1))
                                    date = new DateTime(1900, 1, 1);

                                // Dates are stored with two-digit day and month and a four-digit
                                // year joined by '. ', so day 5 and month 3 become 05 and 03.
                                if (date != DBNull.Value)
                                    NewVal = String.Format("{0}. {1}. {2}", ((DateTime)date).Day.ToString("D2"), ((DateTime)date).Month.ToString("D2"), ((DateTime)date).Year.ToString("D4"));
                                else
                                {
                                    date = AD.ParamDateTimeOrNullLargeInteger(de, propAttr); //try to read as large integer (cast to datetime using 1601 epoch)
                                    if (date != DBNull.Value)
                                    {
                                        // Same 1900 floor and same output format as the direct
                                        // parse above.
                                        if (((DateTime)date) < new DateTime(1900, 1, 1)) date = new DateTime(1900, 1, 1);
                                        NewVal = String.Format("{0}. {1}. {2}", ((DateTime)date).Day.ToString("D2"), ((DateTime)date).Month.ToString("D2"), ((DateTime)date).Year.ToString("D4"));
                                    }
                                    else
                                    {
                                        NewVal = "";
                                        Log("Property for object NodeId={0} and ADAttr={1} has wrong date format, writting NULL.", nodeId, propAttr);
                                    }
                                }

                            }
                            else if (propKind == 3)//if its a float
                            {
                                NewVal = AD.ParamStringOrEmpty(de, propAttr);
                                // Culture 1033 (en-US) fixes the decimal separator as a dot
                                // whatever the machine culture is, so 2.5 is stored as 2.5 and not
                                // 2,5.
                                CultureInfo enUsCultureInfo = new CultureInfo(1033);
                                object fVal = AD.ParamFloatOrNull(de, propAttr);
                                if (fVal != DBNull.Value)
                                    NewVal = ((double)fVal).ToString(@"",enUsCultureInfo);
                                else
                                {
                                    NewVal = "";
                                    Log("Property for object NodeId={0} and ADAttr={1} has wrong date format, writting NULL.", nodeId, propAttr);
                                }
                            }
                            else
                            {
                                NewVal = AD.ParamStringOrEmpty(de, propAttr);
                            }
                        }
                    }

                    // A row without a property id stops the whole update with an exception.
                    if (propId == 0)
                        throw new Exception(String.Format("Property for object NodeId={0} and ADAttr={1} does not have a numeric format, writting NULL.", nodeId, propAttr));

                    //if changed, update....
                    if (OldVal != NewVal || propAttr == "lastFound")
                    {
                        comm.Parameters["@propId"].Value = propId;
                        comm.Parameters["@value"].Value = NewVal;
                        comm.Parameters["@inh"].Value = inher;
                        comm.ExecuteNonQuery();
                    }
                }

                //persist changed properties

                comm.Parameters.Clear();
                comm.CommandText = @"SELECT TOP 1 iPersonId from tPerson where bPersonSystem=1";
                // Log entries are attributed to the first system person, or to 0 when there is
                // none.
                int systemUserid = comm.ExecuteScalar() as int? ?? 0;

                comm.CommandText = @"select txtText from tblDict where lintPropEditMsgId=1";
                string LOG_PROPERTY_EDIT = comm.ExecuteScalar() as string;

                // The log rows are written first because they compare ##tmp with tblProperty;
                // after the update below the values would match and nothing would be logged. $1,
                // $2 and $3 in the message template are replaced by the kind name, the old value
                // and the new value. Kind code 146 gets no log entry.
                comm.CommandText = @"insert into tblLog (lintNodeId,dteLog,liLogPersonId,lintLogKindId,txtLog,KindId)
select 
	p.lintNodeId, 
	getutcdate(), 
	@personId,
	4, 
	replace(replace(replace(@logText, '$1', k.txtName), '$2', isnull(p.txtValue,'')), '$3', isnull(tmp.val,'')),
    k.intKindId
from tblProperty p
	join tblKind k on k.intKindId=p.lintKindId and p.ParentNodeId is null and k.intKindCode <> 146
	join tblNode n on n.intNodeId=p.lintNodeId 
	join ##tmp tmp on p.intPropertyId = tmp.id
where isnull(tmp.val,'')!=isnull(p.txtValue,'')";
                comm.Parameters.Clear();
                comm.Parameters.Add("personId", SqlDbType.Int).Value = systemUserid;
                comm.Parameters.Add("@logText", SqlDbType.NVarChar).Value = LOG_PROPERTY_EDIT;
                comm.ExecuteNonQuery();

                // isnull on both sides treats NULL and empty alike, so a NULL stored value is not
                // replaced by an empty one.
                comm.CommandText = @"update tblProperty
set txtValue=isnull(tmp.val,'')
FROM tblProperty p 
    JOIN ##tmp tmp ON p.intPropertyId = tmp.id
where isnull(p.txtValue,'')!=isnull(tmp.val,'')";
                comm.Parameters.Clear();
                comm.ExecuteNonQuery();

                //change properties on child nodes, where inheritance enabled
                comm.CommandText = @"declare @id int = 0
while(1 = 1)
begin
  select @id=min(id)
  from ##tmp 
  where id>@id
	and inherit=1

  if @id is null break

  exec spUpdatePropCache_PropValChanged @id
end";
                // The batch above walks the inheritable ids in ascending order, using min(id) >
                // @id, and calls spUpdatePropCache_PropValChanged once for each. After the last
                // id, @id becomes NULL and the loop ends.
                comm.ExecuteNonQuery();

                //drop table
                comm.CommandText = "DROP TABLE ##tmp";
                comm.ExecuteNonQuery();

                //store node names (spCalcLink does it also)
                comm.CommandType = CommandType.StoredProcedure;
                // Recomputes the node's stored name from the values just written. Parameters were
                // cleared earlier, so only nodeId is passed.
                comm.CommandText = @"spCalcNodeName";
                comm.Parameters.Add("nodeId", SqlDbType.Int).Value = nodeId;
                comm.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates object of specified class, returns node id...
        /// </summary>
        public static int CreateObject(AM.Class amClass, string name, int parentId, string guid)
        {
            // Computers are created with the configured default computer class, and any other
            // class is used as given.
            int cls = (amClass == AM.Class.Computer) ? DefaultComputerClass : (int)amClass;
            using (SqlCommand comm = new SqlCommand("", Con))
            {
                //find up template
                int templateId = 0;
                if (amClass == AM.Class.Computer)
                {
                    // Looks for a computer template: the lowest node id of that class whose
                    // ancestry in tblNodeParent includes a Templates node and whose direct parent
                    // is a computer set. A result of 0 means there is no template.
                    comm.CommandText = @"select min(pc.intNodeId)
from tblNode pc
    join tblNodeParent np on np.lintNodeId=pc.intNodeId
    join tblNode t on t.intNodeId=np.lintParentNodeId and t.lintClassId=@tclass
    join tblNode s on s.intNodeId=pc.lintParentId and s.lintClassId=@sclass
where pc.lintClassId=@class";
                    comm.Parameters.Add("tclass", SqlDbType.Int).Value = AM.Class.Templates;
                    comm.Parameters.Add("sclass", SqlDbType.Int).Value = AM.Class.ComputerSet;
                    comm.Parameters.Add("class", SqlDbType.Int).Value = cls;
                    templateId = comm.ExecuteScalar() as int? ?? 0;
                }

                comm.CommandType = CommandType.StoredProcedure;
                comm.CommandText = @"spCreateNodeFromTemplate";

                //if exists, create set from template...(which will be deleted after computer is created)
                int tmpId = 0;
                // With a template, a ComputerSet with the object's name is first created under
                // parentId, and the object is then created inside that set instead of directly
                // under parentId.
                if (templateId > 0)
                {
                    comm.Parameters.Clear();
                    comm.Parameters.Add("name", SqlDbType.NVarChar, 255).Value = name;
                    comm.Parameters.Add("templateClass", SqlDbType.Int).Value = AM.Class.ComputerSet;
                    comm.Parameters.Add("target", SqlDbType.Int).Value = parentId;
                    // The procedure's return value carries the new node id, and 0 is used when it
                    // is NULL.
                    SqlParameter prmRetVal = comm.Parameters.Add("RETURN_VALUE", SqlDbType.Int);
                    prmRetVal.Direction = ParameterDirection.ReturnValue;
                    comm.ExecuteNonQuery();

                    tmpId = prmRetVal.Value as int? ?? 0;
                }


                Log("Creating object, name: {0}, classId: {1}, parentId: {2}", name, cls, (tmpId > 0) ? tmpId : parentId);
                //potom tvorbu z šablony...
                comm.Parameters.Clear();
                comm.Parameters.Add("name", SqlDbType.NVarChar, 255).Value = name;
                comm.Parameters.Add("templateClass", SqlDbType.Int).Value = cls;
                comm.Parameters.Add("target", SqlDbType.Int).Value = (tmpId > 0) ? tmpId : parentId;
                SqlParameter prmNodeId = comm.Parameters.Add("RETURN_VALUE", SqlDbType.Int);
                prmNodeId.Direction = ParameterDirection.ReturnValue;
                comm.ExecuteNonQuery();
                var nodeId = prmNodeId.Value as int? ?? 0;

                //update node state and AD guid
                comm.CommandType = CommandType.Text;
                // Clears the value-2 bit of intState and records the AD GUID on the new node.
                comm.CommandText = @"update tblNode 
set intState=intState&(~2),
    txtLDAPGUID=@guid 
where intNodeId=@nodeId";
                comm.Parameters.Clear();
                comm.Parameters.Add("nodeId", SqlDbType.Int).Value = nodeId;
                comm.Parameters.Add("guid", SqlDbType.NVarChar, 255).Value = guid;
                comm.ExecuteNonQuery();

                return nodeId;
            }
        }

        internal static bool FindAmUserId(AdObject de, out int nodeId)
        {

            // Runs the class's match query from AM.GetQuery with the GUID in plain and braced form
            // and the lowercased key-attribute value; kindId is bound only when the map has one.
            // nodeId comes from the first returned row. The method returns true only when that
            // row's Prio is 2; with no row, nodeId stays 0 and the result is false.
            nodeId = 0;
            using (SqlCommand comm = new SqlCommand(AM.GetQuery("user"), Con))
            {
                //GUID
                comm.Parameters.Add("guid", SqlDbType.NVarChar, 255).Value = de.Guid.ToString();
                //GUID starting with "{", munged guid should be stored in database with "{" "}" curly brackets, which aren't stripped by VB API.
                comm.Parameters.Add("guid2", SqlDbType.NVarChar, 255).Value = "{" + de.Guid.ToString() + "}";

                //KindIdToAdAttr
                int kindId = AdMap.GetKeyKindId("user");
                if (kindId > 0) comm.Parameters.Add("kindId", SqlDbType.Int).Value = kindId;
                string adAttr = AdMap.GetKeyAttr("user");
                // For this key, the value is the lowercased DOMAIN\sam, the same form
                // UpdateNodeProps writes for sAMAccountNameWithDomain.
                if (adAttr == "sAMAccountNameWithDomain")
                {
                    //DN
                    comm.Parameters.Add("value", SqlDbType.NVarChar, 255).Value = String.Format("{0}\\{1}", AD.GetNetbiosDomainName(de).ToLower(), de.Properties["sAMaccountName"].Value.ToString().ToLower());
                }
                else
                {
                    //DN
                    comm.Parameters.Add("value", SqlDbType.NVarChar, 255).Value = de.Properties[adAttr].Value.ToString().ToLower();
                }
                Log(String.Format("Searching user NodeId based on priority: GUID, KindId:{0}=AD:{1}", kindId, adAttr));
                bool IsFinal = false;
                using (SqlDataReader dr = comm.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        nodeId = dr["intNodeId"] as int? ?? 0;
                        int prio = dr["Prio"] as int? ?? 0;
                        IsFinal = (prio == 2); //GUID = 2 , lowest prio
                        Log(String.Format("Found user by priority: {0}", prio));
                    }
                }
                return IsFinal;
            }
        }

        internal static void UpdateNodeGUID(int nodeId, string guid)
        {
            // Overwrites txtLDAPGUID on one node. An id that does not exist updates no row.
            using (SqlCommand comm = new SqlCommand("update tblNode set txtLDAPGUID=@guid where intNodeId=@node", Con))
            {
                comm.Parameters.Clear();
                comm.Parameters.Add("@guid", SqlDbType.NVarChar, 255).Value = guid;
                comm.Parameters.Add("@node", SqlDbType.Int).Value = nodeId;
                comm.ExecuteNonQuery();
            }
        }

        internal static bool FindAmComputerNodeId(AdObject de, out int nodeId)
        {
            // Same priority search as FindAmUserId, for computers.
            nodeId = 0;
            string guid = de.Guid.ToString();
            using (SqlCommand comm = new SqlCommand(AM.GetQuery("computer"), Con))
            {
                //GUID
                comm.Parameters.Add("guid", SqlDbType.NVarChar, 255).Value = guid;
                //GUID starting with "{", munged guid should be stored in database with "{" "}" curly brackets, which aren't stripped by VB API.
                comm.Parameters.Add("guid2", SqlDbType.NVarChar, 255).Value = "{" + guid + "}";

                //KindIdToAdAttr
                int kindId = AdMap.GetKeyKindId("computer");
                if (kindId > 0) comm.Parameters.Add("kindId", SqlDbType.Int).Value = kindId;
                string adAttr = AdMap.GetKeyAttr("computer");
                // For this key the value is the lowercased cn, plus a dot and the lowercased FQDN
                // when the SiteNameWithDomain setting is on. That follows the form UpdateNodeProps
                // writes for Mimerex.computerName.
                if (adAttr == "Mimerex.computerName")
                {
                    string ValueToMatch = de.Properties["cn"].Value.ToString().ToLower();
                    if (IsNameWithDomain())
                        ValueToMatch = String.Format("{0}.{1}", ValueToMatch, AD.GetFQDN(de).ToLower());
                    comm.Parameters.Add("value", SqlDbType.NVarChar, 255).Value = ValueToMatch;
                }
                else
                {
                    //DN
                    comm.Parameters.Add("value", SqlDbType.NVarChar, 255).Value = de.Properties[adAttr].Value.ToString().ToLower();
                }
                Log(String.Format("Searching computer NodeId based on priority: GUID, KindId:{0}=AD:{1}", kindId, adAttr));
                bool IsFinal = false;
                using (SqlDataReader dr = comm.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        nodeId = dr["intNodeId"] as int? ?? 0;
                        int prio = dr["Prio"] as int? ?? 0;
                        IsFinal = (prio == 2); //GUID = 2 , lowest prio
                        Log(String.Format("Found computer by priority: {0}", prio));
                    }
                }
                return IsFinal;
            }
        }

        internal static void AddComputerToTmpTable(int nodeId)
        {
            // Adds one node id to the global temporary table ##ImportAdComputerIds, which must
            // exist on the server when this runs.
            using (SqlCommand comm = new SqlCommand("insert into ##ImportAdComputerIds (id) values (@id)", Con))
            {
                comm.Parameters.Add("id", SqlDbType.Int).Value = nodeId;
                comm.ExecuteNonQuery();
            }
        }


        internal static bool FindAmOuId(DirectoryEntry de, out int nodeId)
        {
            // Same priority search for organizational units, taking a DirectoryEntry. The key
            // attribute is always read directly and lowercased, with no special attribute names.
            nodeId = 0;

            string guid = de.Guid.ToString();

            int kindId = AdMap.GetKeyKindId("organizationalUnit");
            using (SqlCommand comm = new SqlCommand(AM.GetQuery("organizationalUnit"), Con))
            {
                //GUID
                comm.Parameters.Add("guid", SqlDbType.NVarChar, 255).Value = guid;
                //GUID starting with "{", munged guid should be stored in database with "{" "}" curly brackets, which aren't stripped by VB API.
                comm.Parameters.Add("guid2", SqlDbType.NVarChar, 255).Value = "{" + guid + "}";

                //KindIdToAdAttr

                if (kindId > 0) comm.Parameters.Add("kindId", SqlDbType.Int).Value = kindId;
                string adAttr = AdMap.GetKeyAttr("organizationalUnit");
                //DN
                comm.Parameters.Add("value", SqlDbType.NVarChar, 255).Value = de.Properties[adAttr].Value.ToString().ToLower();
                Log(String.Format("Searching OU NodeId based on priority: GUID, KindId:{0}=AD:{1}", kindId, adAttr));
                bool IsFinal = false;
                using (SqlDataReader dr = comm.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        nodeId = dr["intNodeId"] as int? ?? 0;
                        int prio = dr["Prio"] as int? ?? 0;
                        IsFinal = (prio == 2); //GUID = 2 , lowest prio
                        Log(String.Format("Found OU by priority: {0}", prio));
                    }
                }
                return IsFinal;
            }
        }


        /// <summary>
        /// Function loads AdMap table from Mimerex DB
        /// </summary>
        internal static void LoadAdMap(out Dictionary<string, string> MapKeyAdClass2AdAttr, out Dictionary<string, int> MapKeyAdClass2ClassId, out Dictionary<string, int> MapKeyAdClass2KindId)
        {
            // Reads all of tblADMap but keeps only key rows (bolKey), one per AD class, in three
            // dictionaries keyed by AD class name. A second key row for the same class throws.
            // Non-key rows are ignored here; UpdateNodeProps queries them itself.
            Log("Entered");

            MapKeyAdClass2AdAttr = new Dictionary<string, string>();
            MapKeyAdClass2KindId = new Dictionary<string, int>();
            MapKeyAdClass2ClassId = new Dictionary<string, int>();
            //load from admap
            using (SqlCommand comm = new SqlCommand(@"select * from tblADMap", Con))
            using (SqlDataReader dr = comm.ExecuteReader())
            {
                while (dr.Read())
                {
                    int intClassId = dr["lintClassId"] as int? ?? 0;
                    int intKindId = dr["lintKindId"] as int? ?? 0;
                    string txtADClass = dr["txtADClass"].ToString();
                    string txtADAttr = dr["txtADAttr"].ToString();
                    bool bolKey = dr["bolKey"] as bool? ?? false;

                    //if this property is a key property, store for later use in search
                    if (bolKey)
                    {
                        if (MapKeyAdClass2AdAttr.ContainsKey(txtADClass))
                            throw new Exception($"AdMap: duplicit key attribute for AD class '{txtADClass}'.");
                        MapKeyAdClass2AdAttr[txtADClass] = txtADAttr; //that keys define which class dos AD objects bellongs to
                        MapKeyAdClass2KindId[txtADClass] = intKindId; //that keys define which class dos AD objects bellongs to
                        MapKeyAdClass2ClassId[txtADClass] = intClassId; //that keys define which class dos AD objects bellongs to
                    }
                }
            }
            Log("Return");
        }


        /// <summary>
        /// Sets managers of person
        /// </summary>
        /// <param name="Managers">Dictionary where key is PersonId by mimerex, and value is DN of manager.</param>
        internal static void SetPersonManagers(Dictionary<int, string> Managers)
        {
            Log("Entered");
            //exit if no manager
            if (Managers.Count == 0)
            {
                Log("0 managers found, returning...");
                return;
            }

            Log("Setting {0} managers...", Managers.Count);
            using (SqlCommand comm = new SqlCommand("", Con))
            {
                int i = 0;
                // SET NOCOUNT ON keeps the create and the #man inserts from reporting row counts.
                // Turning it off before the update lets the number logged below reflect the
                // update.
                string cmd = "set nocount on\r\ncreate table #man (PerId int primary key, ManagerAdPath nvarchar(1024) collate database_default)";
                foreach (int perId in Managers.Keys)
                {
                    // A null manager becomes a NULL row, which clears the person's manager in the
                    // update below. A manager whose path comes out empty is skipped, so that
                    // person's manager stays unchanged.
                    string managerAdPath = Managers[perId] == null ? null : AD.DNtoPath(Managers[perId]);
                    // Skipping with continue, before any insert is begun, does not advance i, so
                    // skipped people do not count toward the per-INSERT row limit.
                    if (managerAdPath != null && managerAdPath.Length == 0) continue;
                    if (i == 0)
                        cmd += "\r\ninsert #man values ";
                    if (managerAdPath == null)
                        cmd += String.Format("({0},NULL),", perId);
                    else
                    {
                        // Paths go into the SQL as N'...' literals with single quotes doubled, so
                        // a path that contains an apostrophe remains a single literal.
                        cmd += String.Format("({0},N'{1}'),", perId, managerAdPath.Replace("'", "''"));
                    }
                    if (i >= MaxSqlValuesPerInsert)
                    {
                        i = 0;
                        cmd = cmd.TrimEnd(',');
                    }
                    else
                        i++;
                }
                cmd = cmd.TrimEnd(',');


                // Managers are matched by sPersonAdPath. A path with no match yields NULL from the
                // left join, so the update clears a stored link when the manager is not in
                // tPerson. The isnull comparison writes only rows that change.
                cmd += @"
set nocount off
update p 
set p.liPersonManagerPersonId=man.iPersonId
from tPerson p
	join #man m on m.PerId=p.iPersonId
	left join tPerson man on man.sPersonAdPath=m.ManagerAdPath
where isnull(p.liPersonManagerPersonId,0)!=isnull(man.iPersonId,0)";
                comm.CommandText = cmd;
                int changes = comm.ExecuteNonQuery();
                Log("{0} managers set", changes);

                Log("Reporting unknown managers...");
                // Rows that have a path but no matching person are reported as warnings to both
                // the log and the console. PerId comes from the map's own keys, so the lookup into
                // Managers finds its entry.
                comm.CommandText = @"select
	m.PerId	
from #man m
	left join tPerson man on man.sPersonAdPath=m.ManagerAdPath
where m.ManagerAdPath is not null
	and man.iPersonId is null";
                using (SqlDataReader dr = comm.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        int perId = dr["PerId"] as int? ?? 0;
                        if (perId == 0) continue;
                        Log($"Warning: Manager '{Managers[perId].ToString()}' not found in database");
                        Program.WriteYellowLine($"Warning: Manager '{Managers[perId].ToString()}' not found in database");
                    }
                }

                comm.CommandText = "drop table #man";
                comm.ExecuteNonQuery();
            }
            Log("Return");
        }

        /// <summary>
        /// checks whether we need to include domain controller name in computer name.
        /// </summary>
        private static bool IsNameWithDomain()
        {
            // Reads the setting on each call, without caching. A missing row, a NULL or a non-bit
            // value counts as false.
            using (SqlCommand comm = new SqlCommand("select bPropertyValue from tProperty WHERE sProperty = 'AssetManagement.NewComputer.SiteNameWithDomain'", Con))
            {
                bool? ret = comm.ExecuteScalar() as bool?;
                return ret != null && ret.Value;
            }
        }

        /// <summary>
        /// One PropertyMap entry. When Static is false, Property names the AD attribute to read;
        /// when it is true, Property is the literal to store, and null there means no value.
        /// </summary>
        public class MapElement
        {
            public string Property;
            public bool Static;

            public MapElement(string prop, bool stat)
            {
                Property = prop;
                Static = stat;
            }
        }
    }
}
