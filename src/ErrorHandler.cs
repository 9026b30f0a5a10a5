using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace AUTODYNWRAPPER
{
    /// <summary>
    /// Prints the wrapper's errors, warnings and verbose lines. Errors and warnings are looked up
    /// by key in the message table, with the given values filled into its {0}, {1}... slots.
    /// </summary>
    internal class ErrorHandler
    {
        /// <summary>
        /// The message of each key that the wrapper passes.
        /// </summary>
        private static readonly Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { "SlavesAlreadySet", "The slaves are already set: give -slaves or -machines only once." },
            { "MachineArgumentError", "-machines needs a value such as name:slaves[:folder], with the machines separated by commas." },
            { "MPITypeAlreadySet", "The MPI type is already set: give -mpi only once." },
            { "MachineDefinition", "A machine is given more than once in -machines." },
            { "NoBetaOptions", "Give only one of -beta, -betadev and -nobeta, and only once." },
            { "No_MSMPI_Distributed", "msmpi cannot start slaves on other machines: use mscluster." },
            { "JobSubmitterNotFound", "The cluster job submitter job.exe is not in the MPI bin folder." },
            { "AD_Error_UnknownArgument", "Unknown argument '{0}'." },
            { "AD_Error_CycleArgumentMustBeAnInteger", "The cycle must be an integer, not '{0}'." },
            { "AD_Error_InputFileNotAdmodel", "The input file '{0}' is not a .ad or .ad_formatted model." },
            { "AD_Error_InputFileNameDoesntContainCycleNumber", "The input file name has no cycle number after its last '_': '{0}'." },
            { "AD_Error_CycleNumberInvalid", "The cycle number {0} is invalid: it must not be negative." },
            { "AD_Error_InputFileDoesNotExist", "The input file '{0}' does not exist." },
            { "AD_Error_NoInputNotAllowedOnLinux", "-noinput is not allowed on Linux." },
            { "AD_Error_InputMPIinvalid", "The MPI type '{0}' given for '{1}' is invalid: use ibmmpi, intelmpi, msmpi or mscluster." },
            { "AD_Error_InputFileDuplicate", "The input file '{0}' cannot run beside '{1}' in '{2}'." },
            { "AD_Error_NodesSetForNonClusterRun", "-nodes is only allowed with -mpi mscluster." },
            { "AD_Error_UseNodesInputForCluster", "-machines is not allowed with -mpi mscluster: use -nodes." },
            { "AD_Error_PingFailed", "Machine '{0}' could not be pinged: {1}" },
            { "AD_Error_RemoteMachineError", "A machine given for the slaves cannot be reached: use -verbose for details." },
            { "AD_Error_RemoteMachineNotAccessible", "Machine '{0}' is not accessible: {1}." },
            { "AD_Error_SlavesArgumentMustBeAnInteger", "The number of slaves must be an integer, not '{0}'." },
            { "AD_Error_SlavesArgumentMustBeBiggerThanZero", "The number of slaves must be bigger than zero." },
            { "AD_Error_EnvironmentVariableNotSetOnMachine", "The environment variable {0} is not set on machine '{1}'." },
            { "AD_Warning_ArgumentNotHandled", "The argument '{0}' is not handled and is ignored." },
            { "AD_Warning_RemoteSlaveEXE", "No slave folder is known on machine '{0}': using '{1}'." },
            { "AD_Error_UnableToWriteToFile", "Unable to write to the file '{0}'." },
            { "AD_Error_WorkingDirectoryDoesntExist", "The working folder '{0}' does not exist." },
            { "AD_Error_CannotLocateExecutableIn", "Cannot locate {0} in '{1}'." },
            { "AD_Error_CannotFindMpiJobSubmitterInLocation", "Cannot find the MPI job submitter {0} in '{1}'." }
        };

        /// <summary>
        /// True when -verbose or -saveverbose was given.
        /// </summary>
        public bool Verbose { get; set; }

        /// <summary>
        /// The file that the verbose lines are also saved to with -saveverbose, or null.
        /// </summary>
        public string VerboseFile { get; set; }

        /// <summary>
        /// Prints the key's message and ends the program with exit code 1.
        /// </summary>
        public void PrintError(string key, params string[] values)
        {
            Console.Error.WriteLine("Error: " + GetMessage(key, values));
            Environment.Exit(1);
        }

        /// <summary>
        /// Prints the key's message and goes on.
        /// </summary>
        public void PrintWarning(string key, params string[] values)
        {
            Console.Error.WriteLine("Warning: " + GetMessage(key, values));
        }

        /// <summary>
        /// Prints the text only with -verbose or -saveverbose, and saves it with -saveverbose.
        /// </summary>
        public void PrintVerbose(string text)
        {
            if (Verbose)
            {
                Console.WriteLine(text);
                if (VerboseFile != null)
                {
                    File.AppendAllText(VerboseFile, text + Environment.NewLine);
                }
            }
        }

        private static string GetMessage(string key, string[] values)
        {
            return String.Format(CultureInfo.InvariantCulture, Messages[key], values);
        }
    }
}
