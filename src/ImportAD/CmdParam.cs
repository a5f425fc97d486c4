namespace Mimerex.ImportAD
{
    /// <summary>
    /// Keys of the command-line switches registered in CmdLine.
    /// </summary>
    enum CmdParam
    {
        AdPath,
        Db,
        Server,
        Conn,
        Help,
        Progress,
        Users,
        Objects,
        Wait,
        Login,
        Pswd,
        Log,
        ObjectParentId,
        NoPortraits,
        DateTimeFormat,
        UserMap,
    }
}
