/*
 * Builds the lines of the MPI applfile in memory and writes them to a file named applfile in a
 * given folder. InitializeMpiArguments adds the master line and sets two fields that later calls
 * read: the MS-MPI flag and the environment-setting text. So it must run before
 * AddSlavesForMachines, which adds one line per machine through AddSlaveForMachine.
 * InitializeClusterData instead builds a single cluster-submit line and overwrites the environment
 * text. All lines go into MpiInputArgs in call order, and WriteOutApplfile writes them one per
 * line. Remote slave paths may come from environment values read from the remote machine's
 * registry.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Globalization;
using Microsoft.Win32;

namespace AUTODYNWRAPPER
{
    class MPIArguments
    {
        /// <summary>
        /// Set once in the constructor. It is true on any platform other than Unix, and only then
        /// does AddSlavesForMachines try the remote registry lookup.
        /// </summary>
        readonly bool Windows;

        /// <summary>
        /// Set only by InitializeMpiArguments when the MPI type is exactly "msmpi".
        /// AddSlaveForMachine reads it to pick the colon-separated MS-MPI line form.
        /// </summary>
        private bool if_MsMpi;

        /// <summary>
        /// Assigned only on the ExD path of InitializeMpiArguments. Otherwise it keeps its default
        /// of 0.
        /// </summary>
        public int SlaveCount;//contains the total number of slaves

        /// <summary>
        /// List of inputted arguments from the command line that are to be passed directly to the MPI library.
        /// </summary>
        public List<string> MpiInputArgs 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// Holds the text that sets MELMEDEX_EXD_MPI_TYPE. InitializeMpiArguments sets it and
        /// non-MS-MPI slave lines reuse it, while InitializeClusterData replaces it with a -genv or
        /// /env: form.
        /// </summary>
        public string mpiEnvironmentVariable
        {
            get;
            set;
        }

        /// <summary>
        /// Assigned only by InitializeClusterData for an ExD run off Unix. When unset it is null,
        /// and String.Format writes null as an empty slot.
        /// </summary>
        public string pathEnvironmentVarible
        {
            get;
            set;
        }
        
        /// <summary>
        /// Creates an instance of the MPIArguments class.
        /// </summary>
        public MPIArguments()
        {
            MpiInputArgs = new List<string>();
            Windows = Environment.OSVersion.Platform != PlatformID.Unix;
            if_MsMpi = false;
        }
        /// <summary>
        /// Method that writes the local master machine details to the list.
        /// </summary>
        public void InitializeMpiArguments(PlatformDependentData platformDependentData, Arguments arguments)
        {
            if (arguments.MpiType == "msmpi")
            {
                if_MsMpi = true;
            }


            //Write MpiEnvironment of Applfile
            mpiEnvironmentVariable = platformDependentData.MpiData.EnvVarTerminology + " MELMEDEX_EXD_MPI_TYPE"
                             + platformDependentData.MpiData.EnvVarEquatorTerminology + arguments.MpiType;




            //Write Application of Applfile
            string host = String.Format(platformDependentData.MpiData.HostTerminology + " {0} ", Environment.MachineName);
            // The MS-MPI line form carries no host part, so the master runs on whatever machine
            // launches it.
            if (if_MsMpi)
            {
                host = "";
            }
            // The format string has no placeholders, so this only appends " 1": the master is
            // always a single process.
            string numberOfProcesses = String.Format(platformDependentData.MpiData.ProcessesTerminology + " 1");
            string masterexeApplicationPath = Program.AutodynWrapper.CombinePaths(platformDependentData.MasterPath, platformDependentData.ExecutableName);
            masterexeApplicationPath = Program.AutodynWrapper.QuotePath(masterexeApplicationPath);

            string envirmentVars = "";
            if(arguments.ExD && Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // For ExD on Unix the .workbench launcher under the AWP_ROOT directory for this
                // version is put in front of the executable. The %…% reference is expanded from
                // the local environment.
                envirmentVars = Environment.ExpandEnvironmentVariables("%AWP_ROOT" + Program.AnsysVersion + @"%/aisol/.workbench -cmd");

                // The launcher takes the executable directly, so every "-i " occurrence is
                // stripped from the shared AdditionalArguments. That change stays in place for any
                // later reader of that object.
                if(platformDependentData.AdditionalArguments.Contains("-i"))
                {
                    // We need to remove the flag (-i) as we're using .workbench as the mpi exe for ExD
                    // so the flag isn't needed.
                    platformDependentData.AdditionalArguments = platformDependentData.AdditionalArguments.Replace("-i ", "");
                }
            }

            string numSlaves = "";
            if (arguments.ExD)
            {
                SlaveCount = TotalSlaveCount(arguments.MachinesWithSlaves);
                // For example, two machines with 4 and 2 slaves give SlaveCount 6 and the suffix
                // "-sc 6".
                numSlaves = "-sc " + SlaveCount.ToString();
            }

            // MPI + Version + Specific + Host + numProcesses +  Path's + Additional + Extra Args.
            string localHostParameters = "{0} {1} {2} {3} {4} {5} {6} {7}";
            // Eight slots in fixed order. Empty pieces such as host under MS-MPI or the non-ExD
            // launcher leave extra spaces but keep the order.
            string outputHostParameter = String.Format(localHostParameters,
                platformDependentData.MpiData.MpiVersionSpecific,
                mpiEnvironmentVariable,
                host,
                numberOfProcesses,
                envirmentVars,
                masterexeApplicationPath,
                platformDependentData.AdditionalArguments,
                numSlaves
                );
            MpiInputArgs.Add(outputHostParameter);
        }

        public void AddSlavesForMachines(Dictionary<string, MachineDefinition> machines, PlatformDependentData platformDependentData, bool exd)
        {
            // Write Application of Applfile
            string localMachineName = Environment.MachineName;
            // Keeps the text before the first dot, so a fully qualified local name like
            // "node1.example" also matches a key "node1".
            string localMachineNameTrimmed = localMachineName.Split('.')[0];
            foreach (KeyValuePair<string, MachineDefinition> pair in machines)
            {
                string slavePath = null;

                // Taking it in that order to be processed.
                if (pair.Value.autodynPath != null)
                {
                    // A path given explicitly in the machine definition wins over every other
                    // source.
                    slavePath = pair.Value.autodynPath;
                }
                // On remote machines where there is a network drive AUTODYN is probably installed
                // therefore this provides a faster startup,
                // local machine requires no changes but remote machines requires the full path to the SLAVE
                else if (pair.Key == Environment.MachineName || pair.Key == localMachineNameTrimmed)
                {
                    // The local machine uses the local slave path with no lookup.
                    slavePath = platformDependentData.SlavePath;
                }
                else
                {
                    if (Windows)
                    {
                        try
                        {
                            // The user-scope value on the remote machine is preferred, then the
                            // system-scope value; null means neither holds the variable.
                            string path = GetRemotePath(pair.Key, "AWP_ROOT" + Program.AnsysVersion);

                            if (path == null)
                            {
                                Program.ErrorHandler.PrintWarning("AD_Error_EnvironmentVariableNotSetOnMachine", "AWP_ROOT" + Program.AnsysVersion, pair.Key);
                            }
                            else
                            {
                                // A trailing backslash is added before combining with the Aisol
                                // and system-directory parts. Either part can still be null here,
                                // with only a warning printed.
                                path += @"\";
                                Program.ErrorHandler.PrintVerbose(pair.Key + ": AWP_ROOT = " + path);
                            }

                            string sysdir = GetRemotePath(pair.Key, "MELMEDEX_SYSDIR");

                            if (sysdir == null)
                            {
                                Program.ErrorHandler.PrintWarning("AD_Error_EnvironmentVariableNotSetOnMachine", "MELMEDEX_SYSDIR", pair.Key);
                            }
                            else
                            {
                                Program.ErrorHandler.PrintVerbose(pair.Key + ": MELMEDEX_SYSDIR = " + sysdir);
                            }

                            // Any exception from the lookup or the combining drops to the catch
                            // below, which falls back to the local slave path.
                            slavePath = Program.AutodynWrapper.CombinePaths(path, platformDependentData.AisolAutodyn, sysdir);
                        }
                        catch
                        {
                            slavePath = platformDependentData.SlavePath;
                            Program.ErrorHandler.PrintWarning("AD_Warning_RemoteSlaveEXE", pair.Key, slavePath);
                        }
                    }
                    else
                    {
                        // Off Windows no remote lookup is tried; the local slave path is assumed
                        // and a warning names the machine.
                        slavePath = platformDependentData.SlavePath;
                        Program.ErrorHandler.PrintWarning("AD_Warning_RemoteSlaveEXE", pair.Key, slavePath);
                    }
                }
                slavePath = Program.AutodynWrapper.CombinePaths(slavePath, platformDependentData.SlaveExecutableName);
                // The slave count is formatted with the invariant culture so the number has no
                // locale-specific characters.
                AddSlaveForMachine(pair.Key, pair.Value.numSlaves.ToString(CultureInfo.InvariantCulture), slavePath, platformDependentData, exd);
            }
        }

        /// <summary>
        /// Method that writes the remote slave machine to the list.
        /// </summary>
        public void AddSlaveForMachine(string machineName, string numSlaves, string slavePath, PlatformDependentData platformDependentData, bool exd)
        {
            // The path is quoted before being placed in the line.
            slavePath = Program.AutodynWrapper.QuotePath(slavePath);

            string outputHostParameter;
            //Write Env Variables of Applfile for Linux share issue
            string envirmentVars = "";
            if (exd && Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Unlike the master line, this text ends with a space because it sits directly
                // before the path with no separator in the format.
                envirmentVars = Environment.ExpandEnvironmentVariables("%AWP_ROOT" + Program.AnsysVersion + @"%/aisol/.workbench -cmd ");
            }

            if (if_MsMpi)
            {
                // ": /host:machineName /np numSlaves" needs new : at beginning for each new machine
                outputHostParameter = String.Format(": " + platformDependentData.MpiData.ProcessesTerminology + " {0} {1}{2}", numSlaves, envirmentVars, slavePath);
                MpiInputArgs.Add(outputHostParameter);
            }
            else
            {
                //Write Application of Applfile
                string hostParameters = "{0} " + platformDependentData.MpiData.HostTerminology + " {1} " + platformDependentData.MpiData.ProcessesTerminology + " {2} {3}{4}";
                // Gives "<env> <host> name <processes> n path", which reuses the environment text
                // set in InitializeMpiArguments.
                outputHostParameter = String.Format(hostParameters, mpiEnvironmentVariable, machineName, numSlaves, envirmentVars, slavePath);
                MpiInputArgs.Add(outputHostParameter);
            }        
        }

        /// <summary>
        /// Method that writes the cluster data to the list.
        /// </summary>
        public void InitializeClusterData(Arguments args, PlatformDependentData platformDependentData)
        {
            //Determines the amount of nodes written to cluster
            int setSlaves = Convert.ToInt32(args.ClusterNumSlaves) + 1;
            string nodesInputPrefix = "";

            // The core request is the slave count plus one for the master, so "-slaves 7" gives
            // "/numcores:8". ClusterNumSlaves must hold integer text, or Convert.ToInt32 throws.
            string setSlavesLocation = "/numcores:" + setSlaves;
            //if user specifies -nodes input after -Slaves then add node data to the prefix.
            if (args.ClusNodes != "")
            {
                // An empty ClusNodes means no node restriction is added.
                nodesInputPrefix = "/requestednodes:" + args.ClusNodes;
            }
            //directory location.
            string workingDirectory = @"/workdir:""" + platformDependentData.WorkingDirectory + @"""";

            string sharedAppData = "";

            // The submitter path is quoted so spaces in the MPI location stay one token. Only the
            // non-ExD line uses it.
            string mpiJobLocation = @""""+ Program.AutodynWrapper.CombinePaths(platformDependentData.MpiData.MPILocation, platformDependentData.MpiData.MpiJobSubmitter) + @"""";

            if (Environment.OSVersion.Platform != PlatformID.Unix && args.ExD)
            {                
                string folder = @"""" + platformDependentData.IntelLibFolder1 + @"""";
                string folder2 = @"""" + platformDependentData.IntelLibFolder2 + @"""";

                Program.ErrorHandler.PrintVerbose("APPEND TO PATH ENV VAR, FOLDER = " + folder);
                Program.ErrorHandler.PrintVerbose("APPEND TO PATH ENV VAR, FOLDER = " + folder2);
                pathEnvironmentVarible = platformDependentData.MpiData.EnvVarTerminology + " PATH" + 
                    platformDependentData.MpiData.EnvVarEquatorTerminology + "%PATH%;" +
                    folder + ";" + folder2;
            }

            string MasterExe = "";
            string SlaveExe = "";
            if (args.ExD)
            {
                // ExD lines use mpiexec-style -genv options with full executable paths. The
                // non-ExD branch uses /env: options with bare executable names.
                mpiEnvironmentVariable = "-genv MELMEDEX_EXD_MPI_TYPE msmpi";
                sharedAppData = "-genv APPDATA \"" + platformDependentData.SharedAppDataDir + "\"";

                MasterExe = Path.Combine(platformDependentData.MasterPath, platformDependentData.ExecutableName);
                SlaveExe = Path.Combine(platformDependentData.SlavePath, platformDependentData.SlaveExecutableName);
            }
            else
            {
                mpiEnvironmentVariable = "/env:MELMEDEX_EXD_MPI_TYPE=msmpi";
                sharedAppData = "/env:APPDATA=\"" + platformDependentData.SharedAppDataDir + "\"";

                MasterExe = "autodyn.exe";
                SlaveExe = "adslave.exe";
            }

            //The number of slave nodes to be processed.  

            string nodeNumber = @"-np 1 """ + MasterExe + @""" : -np " + args.ClusterNumSlaves + @" """ + SlaveExe + @"""";
            if (args.ExD)
            {
                string clusterParametersExD = "{0} {1} {2} {3} {4}";
                // The ExD line has no submit verb or core and node requests, only environment,
                // PATH, shared app data, working directory and the process layout.
                string outputClusterLocationExD = String.Format(clusterParametersExD, mpiEnvironmentVariable, pathEnvironmentVarible, sharedAppData, @"-dir """ + platformDependentData.WorkingDirectory + @"""", nodeNumber);

                MpiInputArgs.Add(outputClusterLocationExD);
            }
            else
            {
                // The non-ExD line starts with the submit verb, then cores, optional nodes,
                // environment, app data, working directory, the quoted job submitter and the
                // process layout.
                string clusterParameters = "submit {0} {1} {2} {3} {4} {5} {6}";
                string outputClusterLocation = String.Format(clusterParameters, setSlavesLocation, nodesInputPrefix, mpiEnvironmentVariable, sharedAppData, workingDirectory, mpiJobLocation, nodeNumber);

                MpiInputArgs.Add(outputClusterLocation);
            }
        }

        /// <summary>
        /// Returns the applfile file location.
        /// </summary>
        public string GetApplfileLocation(string temporaryFilesPath)
        {
            return Program.AutodynWrapper.CombinePaths(temporaryFilesPath, "applfile");
        }

        /// <summary>
        /// Outputs the contents of the list to the applfile that has already been created.
        /// </summary>
        public void WriteOutApplfile(string location)
        {
            try
            {
                // Overwrites any existing applfile with one line per list entry, in the order the
                // lines were added. The parameter is the folder, not the file path.
                File.WriteAllLines(GetApplfileLocation(location), MpiInputArgs.ToArray());
            }
            catch
            {
                // Any write failure, such as a missing folder, is reported with the full applfile
                // path.
                Program.ErrorHandler.PrintError("AD_Error_UnableToWriteToFile", GetApplfileLocation(location));
            }
        }

        /// <summary>
        /// Gets the array of arguments inputted by the user.
        /// </summary>
        public List<string> GetMpiInputArgs()
        {
            return MpiInputArgs;
        }

        /// <summary>
        /// Reads a named environment value from a remote machine's registry, matching the name
        /// case-insensitively. Each scope's failure is caught separately and logged only verbosely,
        /// so the result is null when nothing is found.
        /// </summary>
        private string GetRemotePath(string machine, string sPathID)
        {
            string path = null;

            try
            {
                // OpenSubKey returns null if the key is missing. The NullReferenceException that
                // follows is caught below, and the system scope is still read.
                using RegistryKey hive = RegistryKey.OpenRemoteBaseKey(RegistryHive.CurrentUser, machine);
                using RegistryKey ckey = hive.OpenSubKey("Environment");

                foreach (string valueName in ckey.GetValueNames())
                {
                    if (valueName.ToLower() == sPathID.ToLower())
                    {
                        path = ckey.GetValue(valueName).ToString();
                        break;
                    }
                }
                ckey.Close();
            }
            catch (Exception)
            {
                Program.ErrorHandler.PrintVerbose("Problem accessing remote environment variable");
            }

            try
            {
                // System scope is read only when the user scope gave nothing, so a user-level
                // value overrides the machine-level one.
                if (path == null)
                {
                    using RegistryKey hive = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, machine);
                    using RegistryKey ckey = hive.OpenSubKey(@"System\CurrentControlSet\Control\Session Manager\Environment");

                    foreach (string valueName in ckey.GetValueNames())
                    {
                        if (valueName.ToLower() == sPathID.ToLower())
                        {
                            path = ckey.GetValue(valueName).ToString();
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                Program.ErrorHandler.PrintVerbose("Problem accessing remote environment variable");
            }

            return path;
        }

        /// <summary>
        /// Sums the slave counts of all machines, so an empty dictionary gives 0.
        /// </summary>
        public int TotalSlaveCount(Dictionary<string, MachineDefinition> machines)
        {
            int NumOfSlaves = 0;
            foreach (KeyValuePair<string, MachineDefinition> pair in machines)
            {
                NumOfSlaves += pair.Value.numSlaves;
            }

            return NumOfSlaves;
        }
    }
}
