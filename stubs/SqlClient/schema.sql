-- Stands in for SQL Server: the target database of the program's T-SQL, in MariaDB form (loaded by
-- start.sh). Only the tables, columns, view and routines that the program's SQL names, in their
-- plainest working shape, and the seed rows that a first import needs.

CREATE TABLE tDb (iDbVersion INT, Version VARCHAR(20));

CREATE TABLE tProperty (
    sProperty VARCHAR(255) PRIMARY KEY,
    sPropertyValue VARCHAR(1024),
    iPropertyValue INT,
    bPropertyValue BOOLEAN
);

CREATE TABLE tPerson (
    iPersonId INT AUTO_INCREMENT PRIMARY KEY,
    sPerson VARCHAR(255),
    sFirstName VARCHAR(255),
    sLastName VARCHAR(255),
    sPersonLogin VARCHAR(255),
    SamAccountName VARCHAR(255),
    sPersonAdGuid VARCHAR(255),
    sPersonAdName VARCHAR(255),
    sPersonAdPath VARCHAR(1024),
    sAdDisplayName VARCHAR(255),
    sPersonPhone VARCHAR(255),
    sPersonMobile VARCHAR(255),
    sPersonEmail VARCHAR(255),
    sPersonOffice VARCHAR(255),
    sPersonDepartment VARCHAR(255),
    sPersonWorkPosition VARCHAR(255),
    sPersonCountryAbbr VARCHAR(2),
    sPersonCountry VARCHAR(255),
    iPersonCountryCode INT,
    sPersonCity VARCHAR(255),
    oPersonSID VARBINARY(255),
    sPersonSID VARCHAR(255),
    sPersonPreferredLanguage VARCHAR(2),
    iPersonLocaleId INT,
    sPersonPersonalNumber VARCHAR(255),
    PersonPortrait MEDIUMBLOB,
    PersonPortraitHash VARCHAR(255),
    liAccountId INT,
    liPersonManagerPersonId INT,
    PersonBehaviorId INT NOT NULL DEFAULT 1,
    bPersonSystem BOOLEAN NOT NULL DEFAULT 0,
    bPersonGuest BOOLEAN NOT NULL DEFAULT 0,
    bPersonShared BOOLEAN NOT NULL DEFAULT 0,
    bPersonAccountDisabled BOOLEAN NOT NULL DEFAULT 0,
    bHidden BOOLEAN NOT NULL DEFAULT 0,
    dPersonCreated DATETIME,
    dPersonAdCreated DATETIME,
    dPersonRemoved DATETIME,
    ImportAdLastFound DATETIME
);

-- Custom person columns: one row per person, listed in tColumn.
CREATE TABLE tPersonCust (
    liPersonId INT PRIMARY KEY,
    CostCenter VARCHAR(255),
    Extension INT,
    HireDate DATETIME
);

CREATE TRIGGER tPerson_Cust AFTER INSERT ON tPerson FOR EACH ROW
    INSERT INTO tPersonCust (liPersonId) VALUES (NEW.iPersonId);

CREATE TABLE tColumn (
    iColumnId INT AUTO_INCREMENT PRIMARY KEY,
    sTable VARCHAR(255),
    sColumn VARCHAR(255),
    sTitle VARCHAR(255),
    Multiline BOOLEAN NOT NULL DEFAULT 0,
    mDescription TEXT,
    bUseColumnValue BOOLEAN NOT NULL DEFAULT 0,
    nOrder INT,
    Removed DATETIME
);

-- The program reads INFORMATION_SCHEMA.COLUMNS (the stand-in names it INFORMATION_SCHEMA_COLUMNS):
-- this database's columns only, with SQL Server's type names.
CREATE VIEW INFORMATION_SCHEMA_COLUMNS AS
SELECT TABLE_NAME, COLUMN_NAME, IS_NULLABLE, CHARACTER_MAXIMUM_LENGTH,
    CASE WHEN DATA_TYPE = 'varchar' THEN 'nvarchar' WHEN COLUMN_TYPE = 'tinyint(1)' THEN 'bit'
        WHEN DATA_TYPE = 'double' THEN 'float' ELSE DATA_TYPE END AS DATA_TYPE
FROM information_schema.COLUMNS
WHERE TABLE_SCHEMA = DATABASE();

CREATE TABLE tAccount (
    iAccountId INT AUTO_INCREMENT PRIMARY KEY,
    sAccount VARCHAR(255),
    dCreated DATETIME,
    liCreatedPersonId INT
);

CREATE TABLE tRole (
    iRoleId INT AUTO_INCREMENT PRIMARY KEY,
    sRole VARCHAR(255),
    sRoleAdGuid VARCHAR(255),
    sDesc VARCHAR(1024),
    bRoleEveryone BOOLEAN NOT NULL DEFAULT 0,
    RoleBehaviorId INT NOT NULL DEFAULT 0,
    AdDistributionGroup BOOLEAN,
    AdPath VARCHAR(1024),
    DistributionEmail VARCHAR(255),
    dRoleCreated DATETIME,
    AdCreated DATETIME,
    LastImport DATETIME
);

-- A row with liRolePersonIncludedRoleId comes from that member role (spRefreshRolePersonMembership).
CREATE TABLE tRolePerson (
    liRolePersonRoleId INT NOT NULL,
    liRolePersonPersonId INT NOT NULL,
    liRolePersonIncludedRoleId INT
);

CREATE TABLE tRoleRole (liRoleRoleRoleId INT NOT NULL, liRoleRoleMemberRoleId INT NOT NULL);

CREATE TABLE RoleMembershipLog (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    `TimeStamp` DATETIME,
    MemberTypeId INT,
    Member VARCHAR(255),
    OperationId INT,
    `Group` VARCHAR(255),
    ModifiedBy VARCHAR(255)
);

CREATE TABLE AdTrustedDomain (
    DomainName VARCHAR(255),
    Hostname VARCHAR(255),
    Skip BOOLEAN NOT NULL DEFAULT 0,
    `Order` INT NOT NULL DEFAULT 0
);

-- Asset tree: nodes, each with a row in tblNodeParent for itself and for each of its ancestors.
CREATE TABLE tblNode (
    intNodeId INT AUTO_INCREMENT PRIMARY KEY,
    lintParentId INT,
    lintClassId INT,
    lintIconId INT,
    txtName VARCHAR(255),
    txtPath VARCHAR(1024) NOT NULL DEFAULT '',
    txtLDAPGUID VARCHAR(255),
    intState INT NOT NULL DEFAULT 0,
    bolHidden BOOLEAN NOT NULL DEFAULT 0,
    bolAutoUpdate BOOLEAN NOT NULL DEFAULT 0,
    bolIgnoreDifferences BOOLEAN NOT NULL DEFAULT 0
);

CREATE TABLE tblNodeParent (lintNodeId INT NOT NULL, lintParentNodeId INT NOT NULL);

CREATE TABLE tblClass (intClassId INT PRIMARY KEY, txtClass VARCHAR(255), bComputer BOOLEAN NOT NULL DEFAULT 0);

CREATE VIEW vClass AS SELECT intClassId, txtClass, bComputer FROM tblClass;

CREATE TABLE tblIcon (intIconId INT AUTO_INCREMENT PRIMARY KEY, uid INT);

-- Kinds of property; KindDataTypeId 1 text, 2 date, 3 float. intKindCode 144 is the account-disabled flag
-- (its tblKindValue rows: KindValueBehaviorId 1 and 0); changes of kind 146 are not logged.
CREATE TABLE tblKind (
    intKindId INT PRIMARY KEY,
    txtName VARCHAR(255),
    intKindCode INT NOT NULL,
    KindDataTypeId INT NOT NULL DEFAULT 1
);

CREATE TABLE tblKindValue (
    intKindValueId INT AUTO_INCREMENT PRIMARY KEY,
    lintKindId INT,
    txtValue VARCHAR(255),
    KindValueBehaviorId INT
);

-- Directory map: which directory attribute fills which kind on nodes of which class; bolKey marks
-- the attribute that identifies a directory class's objects.
CREATE TABLE tblADMap (
    intADMapId INT AUTO_INCREMENT PRIMARY KEY,
    lintClassId INT,
    lintKindId INT,
    txtADClass VARCHAR(255),
    txtADAttr VARCHAR(255),
    bolKey BOOLEAN NOT NULL DEFAULT 0
);

CREATE TABLE tblProperty (
    intPropertyId INT AUTO_INCREMENT PRIMARY KEY,
    lintNodeId INT,
    lintKindId INT,
    txtValue VARCHAR(1024),
    bolInheritable BOOLEAN NOT NULL DEFAULT 0,
    ParentNodeId INT
);

CREATE TABLE tblDict (lintPropEditMsgId INT, txtText VARCHAR(1024));

CREATE TABLE tblLog (
    intLogId INT AUTO_INCREMENT PRIMARY KEY,
    lintNodeId INT,
    dteLog DATETIME,
    liLogPersonId INT,
    lintLogKindId INT,
    txtLog TEXT,
    KindId INT
);

-- 'CORP\jdoe' -> 'jdoe' (CHAR(92) is the backslash).
CREATE FUNCTION fStripDomain(s VARCHAR(255)) RETURNS VARCHAR(255) DETERMINISTIC
    RETURN SUBSTRING_INDEX(s, CHAR(92), -1);

DELIMITER //

-- Makes a node named name of class templateClass under node target, with a property row for each
-- kind that tblADMap maps to the class; its id is the procedure's return value (the stand-in hands
-- a ReturnValue parameter the OUT parameter RETURN_VALUE).
CREATE PROCEDURE spCreateNodeFromTemplate(name VARCHAR(255), templateClass INT, target INT, OUT RETURN_VALUE INT)
BEGIN
    INSERT INTO tblNode (lintParentId, lintClassId, txtName, intState) VALUES (target, templateClass, name, 2);
    SET RETURN_VALUE = LAST_INSERT_ID();
    INSERT INTO tblNodeParent (lintNodeId, lintParentNodeId)
        SELECT RETURN_VALUE, RETURN_VALUE
        UNION SELECT RETURN_VALUE, lintParentNodeId FROM tblNodeParent WHERE lintNodeId = target;
    INSERT INTO tblProperty (lintNodeId, lintKindId)
        SELECT RETURN_VALUE, lintKindId FROM tblADMap WHERE lintClassId = templateClass;
END//

-- Rebuilds the memberships that roles get from their member roles (tRoleRole), nested ones too:
-- each such row names the member role in liRolePersonIncludedRoleId.
CREATE PROCEDURE spRefreshRolePersonMembership()
BEGIN
    DELETE FROM tRolePerson WHERE liRolePersonIncludedRoleId IS NOT NULL;
    REPEAT
        INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId, liRolePersonIncludedRoleId)
        SELECT DISTINCT rr.liRoleRoleRoleId, m.liRolePersonPersonId, rr.liRoleRoleMemberRoleId
        FROM tRoleRole rr
            JOIN tRolePerson m ON m.liRolePersonRoleId = rr.liRoleRoleMemberRoleId
        WHERE NOT EXISTS (SELECT 1 FROM tRolePerson x WHERE x.liRolePersonRoleId = rr.liRoleRoleRoleId
            AND x.liRolePersonPersonId = m.liRolePersonPersonId AND x.liRolePersonIncludedRoleId = rr.liRoleRoleMemberRoleId);
    UNTIL ROW_COUNT() = 0 END REPEAT;
END//

-- The cache procedures keep caches that this database does not have: empty on purpose.
CREATE PROCEDURE spCalcNodeName(nodeId INT) BEGIN END//
CREATE PROCEDURE spUpdatePersonManager() BEGIN END//
CREATE PROCEDURE spUpdateHdSectionRightsCache() BEGIN END//
CREATE PROCEDURE spUpdatePropCache_PropValChanged(propertyId INT) BEGIN END//

DELIMITER ;

-- Seed rows for a first import.
INSERT INTO tDb (iDbVersion, Version) VALUES (100, '100f');
INSERT INTO tPerson (sPerson, bPersonSystem, PersonBehaviorId, dPersonCreated) VALUES ('System', 1, 0, UTC_TIMESTAMP());
INSERT INTO tRole (sRole, RoleBehaviorId, dRoleCreated) VALUES ('Registered Users', 20, UTC_TIMESTAMP());

INSERT INTO tColumn (sTable, sColumn, sTitle, nOrder) VALUES
    ('tPersonCust', 'CostCenter', 'Cost center', 1),
    ('tPersonCust', 'Extension', 'Extension', 2),
    ('tPersonCust', 'HireDate', 'Hire date', 3);

INSERT INTO tblIcon (uid) VALUES (107);
INSERT INTO tblClass (intClassId, txtClass, bComputer) VALUES
    (3, 'Templates', 0), (5, 'Computer', 1), (6, 'Computer set', 0), (7, 'User', 0),
    (30, 'Folder', 0), (34, 'AD import', 0);

INSERT INTO tblKind (intKindId, txtName, intKindCode, KindDataTypeId) VALUES
    (1, 'Login', 101, 1),
    (2, 'Computer name', 102, 1),
    (3, 'Distinguished name', 103, 1),
    (4, 'E-mail', 104, 1),
    (5, 'Department', 105, 1),
    (6, 'Created', 106, 2),
    (7, 'Account disabled', 144, 1),
    (8, 'Last found', 108, 1),
    (9, 'Logon count', 109, 3),
    (10, 'Operating system', 110, 1),
    (11, 'Description', 111, 1),
    (12, 'Last logon', 112, 2),
    (13, 'Password set', 113, 2),
    (14, 'Hire date', 114, 2);
INSERT INTO tblKindValue (lintKindId, txtValue, KindValueBehaviorId) VALUES (7, 'Yes', 1), (7, 'No', 0);

INSERT INTO tblADMap (txtADClass, txtADAttr, lintClassId, lintKindId, bolKey) VALUES
    ('user', 'sAMAccountNameWithDomain', 7, 1, 1),
    ('user', 'mail', 7, 4, 0),
    ('user', 'department', 7, 5, 0),
    ('user', 'whenCreated', 7, 6, 0),
    ('user', 'userAccountControl', 7, 7, 0),
    ('user', 'lastFound', 7, 8, 0),
    ('user', 'logonCount', 7, 9, 0),
    ('user', 'lastLogonTimestamp', 7, 12, 0),
    ('user', 'pwdLastSet', 7, 13, 0),
    ('user', 'extensionAttribute1', 7, 14, 0),
    ('computer', 'Mimerex.computerName', 5, 2, 1),
    ('computer', 'whenCreated', 5, 6, 0),
    ('computer', 'userAccountControl', 5, 7, 0),
    ('computer', 'lastFound', 5, 8, 0),
    ('computer', 'operatingSystem', 5, 10, 0),
    ('organizationalUnit', 'distinguishedName', 30, 3, 1),
    ('organizationalUnit', 'whenCreated', 30, 6, 0),
    ('organizationalUnit', 'description', 30, 11, 0);

INSERT INTO tblDict (lintPropEditMsgId, txtText) VALUES (1, 'Property ''$1'' changed from ''$2'' to ''$3''');
