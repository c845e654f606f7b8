/*
 * Runs the compiler console application with the command-line arguments and returns its result as
 * the process exit code, while LocalizedStrings forwards string lookups to StringManager with its
 * own type.
 */
using System;

using B3.CoreKit;
using B3.ConsoleKit;


namespace Console.CatapultCompiler
{
    class SimpleClean
    {
        [MTAThread]
        static int Main(string[] args)
        {
            CatapultCompilerConsoleApplication app = new CatapultCompilerConsoleApplication();
            // The finally block shuts down the license controller whether Run returns normally or
            // throws.
            try
            {
                return app.Run(args);
            }
            finally
            {
                app.ShutdownLicenseController();
            }
        }
    }

    abstract class LocalizedStrings : StringManager
    {
        public static String Get(Int32 id, String s)
        {
            return Get(typeof(LocalizedStrings), id, s);
        }

        public static String Get(StringList langs, Int32 id, String s)
        {
            return Get(langs, typeof(LocalizedStrings), id, s);
        }

        public static String GetSL(Int32 id, String s)
        {
            return GetSL(typeof(LocalizedStrings), id, s);
        }
    }
}
