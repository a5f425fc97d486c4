using Mimerex.ImportAD;

namespace ImportAD.Tests
{
    /// <summary>
    /// The program's static state for tests that call its classes in this process: the sample
    /// directory and one database (Db opens its connection once per process). Tests that use it
    /// belong to the "Directory" collection, which never runs in parallel.
    /// </summary>
    static class InProcess
    {
        static readonly Lazy<string> db = new Lazy<string>(() =>
        {
            Environment.SetEnvironmentVariable("DIRECTORY_LDIF", Run.SampleLdif);
            Db.ConString = Database.Fresh("inprocess");
            Db.FillPropertyMap();
            return "inprocess";
        });

        /// <summary>Sets up the directory and the database once; returns the database's name.</summary>
        public static string Init() => db.Value;
    }
}
