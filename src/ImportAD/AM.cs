/*
 * Imports directory users, computers and organizational units into the database node tree, one
 * object per call. Each Process method skips objects that are too deep when flat import is on, and
 * asks Db for an existing node. If none is found, it creates a node under the import folder, or
 * under the node of the parent OU when that OU is known. It then updates the node's properties
 * and, for an existing node, its GUID. ProcessOU fills a static GUID-to-node map that all three
 * methods read, so a parent OU must be processed before its children for them to be nested beneath
 * it.
 */
using Mimerex.ImportPortraitsFiles;
using System;
using System.Collections.Generic;

namespace Mimerex.ImportAD
{
    public class AM
    {
        public const String UserAdClass = "user";
        public const String OuAdClass = "organizationalUnit";
        public const String ComputerAdClass = "computer";

        /// <summary>
        /// True when at least one class switch is on; FlatImport alone does not enable an import.
        /// </summary>
        public static bool ImportEnabled
        {
            get { return ImportUsers || ImportComputers || ImportOu; }
        }

        /// <summary>
        /// Write-only: presets the cached import folder id, so GetImportFolderNodeId skips its Db
        /// lookup while the value is positive.
        /// </summary>
        public static int ParentNodeId
        {
            set
            {
                AdImportedFolderNodeId = value;
            }
        }

        private static void Log(String text, params Object[] args)
        {
            Program.Log(text, args);
        }

        private static void Log(String text)
        {
            Program.Log(text);
        }

        /// <summary>
        /// Lazy cache: a positive id is returned at once; otherwise Db is asked and the answer
        /// stored, so a result of 0 makes the next call ask again.
        /// </summary>
        private static int GetImportFolderNodeId()
        {
            if (AdImportedFolderNodeId > 0)
                return AdImportedFolderNodeId;

            AdImportedFolderNodeId = Db.GetAdImportFolderNodeId();
            return AdImportedFolderNodeId;
        }

        public static String GetQuery(String adClass)
        {
            int kindId = AdMap.GetKeyKindId(adClass);

            String classCond = "";
            // Computers are filtered by the class flag bComputer, so every computer class matches
            // rather than one class id.
            if (adClass.ToLower() == ComputerAdClass)
            {
                classCond = "and c.bComputer=1";
            }
            else
            {
                int classId = AdMap.GetKeyClassId(adClass);
                classCond = String.Format("and n.lintClassId={0}", classId);
            }

            // Example: kindId 0 leaves {1} empty and compares n.txtName; a nonzero kindId joins
            // tblProperty on @kindId and compares p.txtValue.
            return String.Format(@"select intNodeId, 1 Prio
from tblNode n
    join tblClass c on c.intClassId=n.lintClassId
where n.bolHidden=0 
    {0}
	and n.txtLDAPGUID in (@guid,@guid2)
union all
select intNodeId, 2 Prio
from tblNode n
    join tblClass c on c.intClassId=n.lintClassId
    {1}
where n.bolHidden=0 
    {0}
	and isnull(n.txtLDAPGUID,'')=''
    and lower(isnull({2},''))=@value
order by Prio asc"
                , classCond
                , (kindId == 0 ? "" : "join tblProperty p on p.lintNodeId=n.intNodeId and p.lintKindId=@kindId")
                , (kindId == 0 ? "n.txtName" : "p.txtValue"));
        }

        public static bool ImportUsers = false;
        public static bool ImportComputers = false;
        public static bool ImportOu = false;
        public static bool FlatImport = false;
        /// <summary>
        /// With FlatImport, objects whose sink level exceeds InitialSinkLevel + 1 are skipped; for
        /// example, InitialSinkLevel 2 admits levels up to 3.
        /// </summary>
        public static int InitialSinkLevel = -1;

        /// <summary>
        /// Class ids passed to Db.CreateObject for new nodes; this code uses User, Computer and
        /// Folder.
        /// </summary>
        public enum Class
        {
            Computer = -1,
            NULL = 0,
            Templates = 3,
            DesktopComputer = 5,
            ComputerSet = 6,
            User = 7,
            Folder = 30,
            AdLoadFolder = 34,
        }

        private static int AdImportedFolderNodeId = 0;

        /// <summary>
        /// Keys are directory GUIDs as Guid.ToString() strings, values are node ids; the map lasts
        /// for the whole process.
        /// </summary>
        private static Dictionary<String, int> MapAdGuid2NodeId = new Dictionary<string, int>();
        private static bool AddToTempTable = false;

        public static void ProcessUser(AdObject de)
        {
            Log("Processing: {0}", de.Path);

            if (de == null) throw new Exception("de == null");

            if (FlatImport && AD.GetSinkLevel(de) > InitialSinkLevel + 1)
            {
                Log("InitialSinkLevel={0}, SinkLevel={1}, skipping object...", InitialSinkLevel, AD.GetSinkLevel(de));
                return;
            }

            bool accountDisabled = false;
            try
            {
                // Bit 2 of userAccountControl marks a disabled account; a missing or non-int value
                // leaves accountDisabled false, so the object counts as enabled.
                accountDisabled = ((int)de.Properties["userAccountControl"].Value & 2) == 2;
            }
            catch (Exception)
            {
                Log("Getting userAccountControl value failed.");
            }
            Log(String.Format("accountDisabled={0}", accountDisabled));

            int nodeId = 0;
            bool nodeExists = Db.FindAmUserId(de, out nodeId);
            Log(String.Format("NodeId={0}", nodeId));

            bool createNode = nodeId == 0;
            // A disabled account with no existing node is not created, and nodeId stays 0 for the
            // calls below.
            if (createNode && !accountDisabled)
            {
                Log(String.Format("Creating new user sAmAccountName: {0}", de.Path));
                int pNodeId = GetImportFolderNodeId();
                // The parent OU's node is used only when OU import is on and that OU has already
                // been mapped; otherwise the import folder is used.
                if (ImportOu && de.Parent != null)
                {
                    if (MapAdGuid2NodeId.ContainsKey(de.Parent.Guid.ToString()))
                    {
                        pNodeId = MapAdGuid2NodeId[de.Parent.Guid.ToString()];
                    }
                }
                nodeId = Db.CreateObject(Class.User, AD.ParamStringOrEmpty(de, "cn"), pNodeId, de.Guid.ToString());
            }

            Log("Updating AM user property values...");
            // The third argument is true when a node was created here or the finder reported none.
            Db.UpdateNodeProps(de, nodeId, createNode || !nodeExists);

            // Only a node reported by the finder gets the directory GUID written onto it.
            if (nodeExists)
            {
                Db.UpdateNodeGUID(nodeId, de.Guid.ToString());
            }
            
        }

        public static void ProcessComputer(AdObject de)
        {
            Log("Processing: {0}", de.Path);

            if (de == null) throw new Exception("de == null");

            if (FlatImport && AD.GetSinkLevel(de) > InitialSinkLevel + 1)
            {
                Log("InitialSinkLevel={0}, SinkLevel={1}, skipping object...", InitialSinkLevel, AD.GetSinkLevel(de));
                return;
            }

            bool accountDisabled = false;
            try
            {
                // Same disabled-bit test as in ProcessUser, with the same fallback to enabled on
                // failure.
                accountDisabled = ((int)de.Properties["userAccountControl"].Value & 2) == 2;
            }
            catch (Exception)
            {
                Log("Getting userAccountControl value failed.");
            }
            Log(String.Format("accountDisabled={0}", accountDisabled));

            string g = de.Guid.ToString();
            Log("GUID: {0}", g);

            int nodeId = 0;
            bool nodeExists = Db.FindAmComputerNodeId(de, out nodeId);
            Log(String.Format("NodeId={0}", nodeId));

            bool createNode = nodeId == 0;
            if (createNode && !accountDisabled)
            {
                Log(String.Format("Creating new computer: {0}", de.Path));
                int pNodeId = GetImportFolderNodeId();
                // Like users, computers nest under a mapped parent OU only when ImportOu is on.
                if (ImportOu && de.Parent != null)
                {
                    if (MapAdGuid2NodeId.ContainsKey(de.Parent.Guid.ToString()))
                    {
                        pNodeId = MapAdGuid2NodeId[de.Parent.Guid.ToString()];
                    }
                }
                nodeId = Db.CreateObject(Class.Computer, AD.ParamStringOrEmpty(de, "cn"), pNodeId, g);
            }

            Log("Updating AM computer property values...");
            Db.UpdateNodeProps(de, nodeId, createNode || !nodeExists);

            if (nodeExists)
            {
                Db.UpdateNodeGUID(nodeId, g);
            }

            // Records the computer's node id in a temporary table when the AddToTempTable switch
            // is on; a disabled computer that was not created has none.
            if (AddToTempTable && nodeId > 0)
            {
                Db.AddComputerToTmpTable(nodeId);
            }
        }

        public static void ProcessOU(AdObject de)
        {
            Log("Processing: {0}", de.Path);

            if (de == null) throw new Exception("de == null");

            if (FlatImport && AD.GetSinkLevel(de) > InitialSinkLevel + 1)
            {
                Log("InitialSinkLevel={0}, SinkLevel={1}, skipping object...", InitialSinkLevel, AD.GetSinkLevel(de));
                return;
            }

            string g = de.Guid.ToString();

            int nodeId = 0;
            bool nodeExists = Db.FindAmOuId(de, out nodeId);
            Log(String.Format("NodeId={0}", nodeId));

            bool createNode = nodeId == 0;
            if (createNode)
            {
                Log(String.Format("Creating new OU: {0}", de.Name));     
                int pNodeId = GetImportFolderNodeId();
                // Unlike users and computers, OUs nest under a mapped parent OU without checking
                // ImportOu.
                if (de.Parent != null)
                {
                    if (MapAdGuid2NodeId.ContainsKey(de.Parent.Guid.ToString()))
                    {
                        pNodeId = MapAdGuid2NodeId[de.Parent.Guid.ToString()];
                    }
                }
                // OU nodes take their name from the "name" attribute, while users and computers
                // use "cn".
                nodeId = Db.CreateObject(Class.Folder, AD.ParamStringOrEmpty(de, "name"), pNodeId, g);
            }

            // Recorded for found and created OUs alike so that later children can nest under them;
            // a repeated GUID overwrites the earlier entry.
            MapAdGuid2NodeId[g] = nodeId;

            Log("Updating AM OU property values...");
            Db.UpdateNodeProps(de, nodeId, createNode || !nodeExists);

            if (nodeExists)
            {
                Db.UpdateNodeGUID(nodeId, g);
            }
        }
    }
}
