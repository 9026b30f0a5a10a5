using System;

namespace AUTODYNWRAPPER
{
    /// <summary>
    /// Starts the wrapper: reads and validates the command line, then runs the solver.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The solver version, as it appears in the AWP_ROOT variable and the program names.
        /// </summary>
        public const int AnsysVersion = 182;

        /// <summary>
        /// Prints the errors, warnings and verbose lines of the run.
        /// </summary>
        public static ErrorHandler ErrorHandler = new ErrorHandler();

        /// <summary>
        /// Holds the path helpers and drives the run.
        /// </summary>
        public static AutodynWrapper AutodynWrapper = new AutodynWrapper();

        /// <summary>
        /// The entry point; its exit code is the solver's.
        /// </summary>
        public static int Main(string[] args)
        {
            Arguments arguments = new Arguments();
            arguments.ReadArguments(args);
            arguments.Validate();
            return AutodynWrapper.Run(arguments);
        }
    }
}
