/*
 * Gives the import tool its command-line switches by registering each switch name against a
 * CmdParam id and one map parameter. It also adds an indexer keyed by CmdParam, so callers read
 * parsed values without casting to int.
 */
using System;
using Mimerex.ImportAD.Util;


namespace Mimerex.ImportAD
{
    class CmdLine : Mimerex.ImportAD.Util.CmdLine
    {
        public CmdLine()
        {
            // Every switch is registered when the object is built, so the registrations exist
            // before Main calls Parse.
            AddParam("adpath", (int)CmdParam.AdPath);
            AddParam("db", (int)CmdParam.Db);
            AddParam("server", (int)CmdParam.Server);
            AddParam("conn", (int)CmdParam.Conn);
            AddParam("help", (int)CmdParam.Help);
            AddParam("progress", (int)CmdParam.Progress);
            AddParam("users", (int)CmdParam.Users);
            AddParam("objects", (int)CmdParam.Objects);
            AddParam("wait", (int)CmdParam.Wait);
            AddParam("login", (int)CmdParam.Login);
            AddParam("pswd", (int)CmdParam.Pswd);
            AddParam("log", (int)CmdParam.Log);
            AddParam("objectparentid", (int)CmdParam.ObjectParentId);
            AddParam("noportraits", (int)CmdParam.NoPortraits);
            AddParam("datetimeformat", (int)CmdParam.DateTimeFormat);
            AddMapParam((int)CmdParam.UserMap);
        }

        /// <summary>
        /// Hides the base int indexer by casting the enum value to its int id, which must match the
        /// id used in AddParam.
        /// </summary>
        public new CmdLineParameter this[CmdParam cmdParam]
        {
            get
            {
                return base[(int)cmdParam];
            }
        }

    }
}
