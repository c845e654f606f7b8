using System.Collections.Generic;

namespace Console.CatapultCompiler {
    /// <summary>
    ///     Provides details of the build status from executing the Solnolor.
    /// </summary>
    public class BuildStatusValues {
        /// <summary>
        ///     Was the application built at all?
        /// </summary>
        public bool WasBuilt;
        /// <summary>
        ///     Number of warnings that occurred.
        /// </summary>
        public int Warnings;
        /// <summary>
        ///     Number of errors that occurred.
        /// </summary>
        public int Exceptions;
        /// <summary>
        ///     Number of warnings if any were opted to be ignored.
        /// </summary>
        public int IgnoredWarnings;
        /// <summary>
        ///     Types and counts of the errors that occurred.
        /// </summary>
        public Dictionary<int, int> ErrorCount = new Dictionary<int, int>();
    }
}
