using System;
using System.Diagnostics;
using System.IO;

namespace AUTODYNWRAPPER
{
    /// <summary>
    /// Drives the run: serially, under MPI or as a cluster submission. It also holds the path and
    /// environment helpers that the other classes call.
    /// </summary>
    internal class AutodynWrapper
    {
        /// <summary>
        /// Runs the solver for the validated arguments and returns its exit code.
        /// </summary>
        public int Run(Arguments arguments)
        {
            Program.ErrorHandler.Verbose = arguments.Verbose;
            if (arguments.SaveVerbose)
            {
                Program.ErrorHandler.VerboseFile = Path.ChangeExtension(arguments.Ident, ".verbose");
                File.WriteAllText(Program.ErrorHandler.VerboseFile, "");
            }

            PlatformDependentData platformDependentData = new PlatformDependentData();
            platformDependentData.LoadData(arguments);
            platformDependentData.Validate(arguments);
            if (arguments.BetaFlag != Beta.NoBeta)
            {
                platformDependentData.AdditionalArguments += " -" + arguments.BetaFlag.ToString().ToLower();
            }

            MpiData mpiData = platformDependentData.MpiData;
            if (!arguments.IfSlavesSet)
            {
                return Start(platformDependentData, CombinePaths(platformDependentData.MasterPath, platformDependentData.ExecutableName), platformDependentData.AdditionalArguments);
            }

            MPIArguments mpiArguments = new MPIArguments();
            if (arguments.MpiType == "mscluster")
            {
                mpiArguments.InitializeClusterData(arguments, platformDependentData);
                return Start(platformDependentData, CombinePaths(mpiData.MPILocation, mpiData.ClusterJobSubmitter), String.Join(" ", mpiArguments.GetMpiInputArgs()));
            }

            mpiArguments.InitializeMpiArguments(platformDependentData, arguments);
            mpiArguments.AddSlavesForMachines(arguments.MachinesWithSlaves, platformDependentData, arguments.ExD);
            string temporaryFilesPath = Directory.CreateTempSubdirectory("wrapper").FullName;
            try
            {
                mpiArguments.WriteOutApplfile(temporaryFilesPath);
                string applfile = QuotePath(mpiArguments.GetApplfileLocation(temporaryFilesPath));
                return Start(platformDependentData, CombinePaths(mpiData.MPILocation, mpiData.MpiJobSubmitter), mpiData.ApplfileLaunchVar + " " + applfile);
            }
            finally
            {
                if (arguments.SaveTemp)
                {
                    Console.WriteLine("Temporary files kept in " + temporaryFilesPath);
                }
                else
                {
                    Directory.Delete(temporaryFilesPath, true);
                }
            }
        }

        /// <summary>
        /// Joins the path parts; a null part throws ArgumentNullException.
        /// </summary>
        public string CombinePaths(params string[] parts)
        {
            return Path.Combine(parts);
        }

        /// <summary>
        /// Puts the path in double quotes.
        /// </summary>
        public string QuotePath(string path)
        {
            return "\"" + path + "\"";
        }

        /// <summary>
        /// Returns the environment variable's value, expanded, or its own %NAME% text when unset.
        /// </summary>
        public string ExpandEnvironmentVariable(string name)
        {
            return Environment.ExpandEnvironmentVariables(Environment.GetEnvironmentVariable(name) ?? "%" + name + "%");
        }

        /// <summary>
        /// Starts the program in the working folder with the run's application data folder, waits
        /// for it and returns its exit code.
        /// </summary>
        private int Start(PlatformDependentData platformDependentData, string program, string programArguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(program, programArguments);
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = platformDependentData.WorkingDirectory;
            Directory.CreateDirectory(platformDependentData.AppdataLocation);
            startInfo.Environment["APPDATA"] = platformDependentData.AppdataLocation;
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                startInfo.Environment["PATH"] = platformDependentData.DLLlocation + Path.PathSeparator + startInfo.Environment["PATH"];
            }

            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
