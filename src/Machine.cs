/*
 * Works out, for one run, where the solver executables, MPI launcher and per-run data folders are,
 * and which command-line flag spellings the chosen MPI flavour expects. PlatformDependentData's
 * constructor sets the platform name and points both executable paths at the running assembly's
 * folder. LoadData must run next: it picks the Linux or Windows rules, builds an MpiData for the
 * requested MPI type, then derives the appdata and shared-data folders. Validate runs after
 * LoadData, because it checks the folder layout and file existence against the values LoadData
 * produced. Problems are reported through Program.ErrorHandler.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AUTODYNWRAPPER
{
    /// <summary>
    /// Every value is set by the constructor's switch. An mpiType matching none of its cases leaves
    /// all properties null except ClusterJobSubmitter, which is empty.
    /// </summary>
    internal class MpiData
    {
        /// <summary>
        /// These two are assigned only in the "ibmmpi" case. The other cases work with a local
        /// variable of the same name instead.
        /// </summary>
        public String MPI_ROOT { get; set; }
        public String EXD_MPI_ROOT { get; set; }
        public String MPILocation { get; set; }
        public String MpiJobSubmitter { get; set; }
        public String ClusterJobSubmitter { get; set; }
        /// <summary>
        /// Flag spellings for building a launch command. For example, "ibmmpi" pairs "-e" with "="
        /// to give one NAME=VALUE token, while "intelmpi" pairs "-env" with a space, so name and
        /// value become separate tokens.
        /// </summary>
        public String ProcessesTerminology { get; set; }
        public String HostTerminology { get; set; }
        public String EnvVarTerminology { get; set; }
        public String EnvVarEquatorTerminology { get; set; }
        public String ApplfileLaunchVar { get; set; }
        /// <summary>
        /// Extra launcher flags; how they are spaced differs per case.
        /// </summary>
        public String MpiVersionSpecific { get; set; }

        /// <summary>
        /// machines is read only by the "msmpi"/"mscluster" case, to detect remote hosts, and ExD
        /// only affects that case's choice of flags.
        /// </summary>
        public MpiData(string mpiType, bool verbose, Dictionary<string, MachineDefinition> machines, bool ExD)
        {
            // Defaults to empty, so on Windows LoadWindowsData's ".exe" append gives just ".exe"
            // for the "intelmpi" and "ibmmpi" cases.
            ClusterJobSubmitter = "";
            switch (mpiType)
            {
                case "intelmpi":
                    // This local lives in the whole switch block's scope, so the later "msmpi"
                    // case assigns it too; the MPI_ROOT property stays null in both cases.
                    String MPI_ROOT = Environment.GetEnvironmentVariable("I_MPI_ROOT");
                    if (MPI_ROOT != null)
                    {
                        MPI_ROOT = Environment.ExpandEnvironmentVariables(MPI_ROOT);
                        MPILocation = Program.AutodynWrapper.CombinePaths(MPI_ROOT, "bin");
                    }
                    else
                    {
                        MPILocation = "";
                        MPI_ROOT = "";
                    }

                    this.MpiJobSubmitter = "mpiexec";
                    // Candidate folders are tried in order: root\bin, root\intel64\bin,
                    // root\em64t\bin. The first one holding mpiexec.exe wins. If none does, a
                    // fixed folder under the AWP_ROOT variable is used without checking it exists.
                    if (!File.Exists(Program.AutodynWrapper.CombinePaths(this.MPILocation, this.MpiJobSubmitter) + ".exe"))
                    {
                        this.MPILocation = Program.AutodynWrapper.CombinePaths(MPI_ROOT, "intel64");
                        this.MPILocation = Program.AutodynWrapper.CombinePaths(this.MPILocation, "bin");
                        if (!File.Exists(Program.AutodynWrapper.CombinePaths(this.MPILocation, this.MpiJobSubmitter) + ".exe"))
                        {
                            this.MPILocation = Program.AutodynWrapper.CombinePaths(MPI_ROOT, "em64t");
                            this.MPILocation = Program.AutodynWrapper.CombinePaths(this.MPILocation, "bin");
                            if (!File.Exists(Program.AutodynWrapper.CombinePaths(this.MPILocation, this.MpiJobSubmitter) + ".exe"))
                            {
                                // The variable name is "AWP_ROOT" with Program.AnsysVersion
                                // appended.
                                String ANSYS_ROOT = Program.AutodynWrapper.ExpandEnvironmentVariable("AWP_ROOT" + Program.AnsysVersion);
                                this.MPILocation = Program.AutodynWrapper.CombinePaths(ANSYS_ROOT, "commonfiles\\MPI\\Intel\\5.1.3.180\\winx64\\bin");
                            }
                        }
                    }
                    Program.ErrorHandler.PrintVerbose(Program.AutodynWrapper.CombinePaths(this.MPILocation, this.MpiJobSubmitter) + ".exe");

                    this.MpiVersionSpecific = "-localroot";

                    // A leading space keeps the flag separate from "-localroot".
                    if (verbose) this.MpiVersionSpecific += " -verbose";
                    this.ProcessesTerminology = "-np";
                    this.HostTerminology = "-host";
                    this.EnvVarTerminology = "-env";
                    this.ApplfileLaunchVar = "-configfile";
                    this.EnvVarEquatorTerminology = " ";
                    break;

                case "msmpi":
                case "mscluster":
                    // Assigns the shared local declared in the "intelmpi" case, not the property.
                    MPI_ROOT = Program.AutodynWrapper.ExpandEnvironmentVariable("MS_MPI_ROOT");
                    Program.ErrorHandler.PrintVerbose("MS_MPI_ROOT (ENV VAR) = " + MPI_ROOT);
                    String MSMPI_BIN = Program.AutodynWrapper.ExpandEnvironmentVariable("MSMPI_BIN");
                    Program.ErrorHandler.PrintVerbose("MSMPI_BIN (ENV VAR) = " + MSMPI_BIN);

                    // Fallback order: MS_MPI_ROOT plus "bin", then MSMPI_BIN as-is, then the
                    // parent of MSMPI_INC plus "bin".
                    if (Directory.Exists(MPI_ROOT))
                        this.MPILocation = Program.AutodynWrapper.CombinePaths(MPI_ROOT, "bin");
                    else if (Directory.Exists(MSMPI_BIN))
                    {
                        this.MPILocation = MSMPI_BIN;
                    }
                    else
                    {
                        // Default MS MPI installation path, just in case variables are not set. MSMPI_INC contains the \Inc\
                        // portion of the path. New DirectoryInfo is used to extract the full path (which is same as MSMPI_BIN, but nonetheless)
                        // with the Parent property that gets rid of additional \Inc
                        String msmpiInc = Program.AutodynWrapper.ExpandEnvironmentVariable("MSMPI_INC");
                        Program.ErrorHandler.PrintVerbose("MSMPI_INC (ENV VAR) = " + msmpiInc);
                        DirectoryInfo msmpiInfo = new DirectoryInfo(msmpiInc);
                        msmpiInc = msmpiInfo.Parent.FullName;
                        this.MPILocation = Program.AutodynWrapper.CombinePaths(msmpiInc, "bin");
                    }

                    MpiJobSubmitter = "mpiexec";

                    bool hosts = false;
                    foreach (KeyValuePair<string, MachineDefinition> entry in machines)
                    {
                        // Comparison is case-insensitive. With machine name "NODE1", a key "node2"
                        // sets hosts, but "node1" or "localhost" does not.
                        if (entry.Key.ToUpper() != Environment.MachineName.ToUpper() && entry.Key.ToUpper() != "LOCALHOST") hosts = true;
                    }
                    // Only plain "msmpi" rejects remote hosts; "mscluster" lets them through.
                    if (hosts && "msmpi" == mpiType) Program.ErrorHandler.PrintError("No_MSMPI_Distributed");

                    ClusterJobSubmitter = "job";
                    // Plain "msmpi", and "mscluster" under ExD, get the direct mpiexec flags. Only
                    // non-ExD "mscluster" takes the else branch, which checks for job.exe and
                    // leaves every flag property null.
                    if ("mscluster" != mpiType || ExD)
                    {
                        // MS MPI method, doesn't require job submitter
                        MpiVersionSpecific = "";

                        // Trailing space here, whereas the "intelmpi" case puts the space before
                        // its flag.
                        if (verbose) MpiVersionSpecific += "-debug ";
                        ProcessesTerminology = "-np";
                        // Empty, so no host flag is emitted in this mode.
                        HostTerminology = "";
                        EnvVarTerminology = "-genv";
                        ApplfileLaunchVar = "-configfile";
                        EnvVarEquatorTerminology = " ";
                    }
                    else
                    {
                        if (!File.Exists(Program.AutodynWrapper.CombinePaths(MPILocation, ClusterJobSubmitter) + ".exe"))
                            Program.ErrorHandler.PrintError("JobSubmitterNotFound");
                    }
                    break;

                case "ibmmpi":
                    MpiJobSubmitter = "mpirun";
                    // Cleared first so every path below assigns it afresh.
                    MPILocation = "";

                    this.MPI_ROOT = Environment.GetEnvironmentVariable("MPI_ROOT");
                    Program.ErrorHandler.PrintVerbose("MPI_ROOT (ENV VAR) = " + this.MPI_ROOT);
                    EXD_MPI_ROOT = Environment.GetEnvironmentVariable("EXD_MPI_ROOT");
                    Program.ErrorHandler.PrintVerbose("EXD_MPI_ROOT (ENV VAR) = " + EXD_MPI_ROOT);
                    // Unix builds the bundled fallback path with forward slashes, Windows with
                    // backslashes. Both also set EXD_MPI_ROOT itself to the bundled root when the
                    // variable was unset.
                    if (Environment.OSVersion.Platform == PlatformID.Unix)
                    {
                        // A value that is only whitespace counts as unset and falls through to the
                        // bundled copy.
                        if (!String.IsNullOrWhiteSpace(EXD_MPI_ROOT))
                        {
                            MPILocation = Program.AutodynWrapper.CombinePaths(EXD_MPI_ROOT, "bin");
                        }
                        else
                        {
                            string AWP_ROOT = Program.AutodynWrapper.ExpandEnvironmentVariable("AWP_ROOT" + Program.AnsysVersion);
                            EXD_MPI_ROOT = Program.AutodynWrapper.CombinePaths(AWP_ROOT, "commonfiles/MPI/IBM/9.1.4.2/linx64");
                            MPILocation = Program.AutodynWrapper.CombinePaths(AWP_ROOT, "commonfiles/MPI/IBM/9.1.4.2/linx64/bin");
                        }
                    }
                    else
                    {
                        if (!String.IsNullOrWhiteSpace(EXD_MPI_ROOT))
                        {

                            // MPI_ROOT is expanded only when EXD_MPI_ROOT is set, and only when
                            // it is set itself.
                            if (this.MPI_ROOT != null)
                                this.MPI_ROOT = Environment.ExpandEnvironmentVariables(this.MPI_ROOT);
                            // Resolves %NAME% references inside the variable's value before "bin"
                            // is appended.
                            EXD_MPI_ROOT = Environment.ExpandEnvironmentVariables(EXD_MPI_ROOT);
                            MPILocation = Program.AutodynWrapper.CombinePaths(EXD_MPI_ROOT, "bin");
                        }
                        else
                        {
                            String ANSYS_ROOT = Program.AutodynWrapper.ExpandEnvironmentVariable("AWP_ROOT" + Program.AnsysVersion);
                            EXD_MPI_ROOT = Program.AutodynWrapper.CombinePaths(ANSYS_ROOT, @"commonfiles\MPI\IBM\9.1.4.2\winx64");
                            MPILocation = Program.AutodynWrapper.CombinePaths(ANSYS_ROOT, @"commonfiles\MPI\IBM\9.1.4.2\winx64\bin");
                        }
                    }

                    // The logged path ends in ".exe" on Unix as well.
                    Program.ErrorHandler.PrintVerbose("Running IBM MPI using; " + Program.AutodynWrapper.CombinePaths(MPILocation, MpiJobSubmitter) + ".exe");

                    // Passed as one environment setting using the same "-e" flag as
                    // EnvVarTerminology.
                    MpiVersionSpecific = "-e MPI_FLAGS=y0";
                    ProcessesTerminology = "-np";
                    HostTerminology = "-h";
                    EnvVarTerminology = "-e";
                    ApplfileLaunchVar = "-f";
                    EnvVarEquatorTerminology = "=";
                    break;
            }
        }
    }

    /// <summary>
    /// Use it in this order: construct, call LoadData, then call Validate. The constructor's
    /// MasterPath may be replaced by LoadLinuxData.
    /// </summary>
    internal class PlatformDependentData
    {
        public String Platform { get; set; }
        public String MasterPath { get; set; }
        public String SlavePath { get; set; }
        public String WorkingDirectory { get; set; }
        public String ExecutableName { get; set; }
        public String SlaveExecutableName { get; set; }
        public String AisolAutodyn { get; set; }
        public String AdditionalArguments { get; set; }
        public String DLLlocation { get; set; }
        public String AppdataLocation { get; set; }
        public String AppdataLocationOld { get; set; }
        public String SharedAppDataDir { get; set; }
        public MpiData MpiData { get; set; }

        public String IntelLibFolder1 { get; set; }
        public String IntelLibFolder2 { get; set; }

        public PlatformDependentData()
        {
            Platform = Program.AutodynWrapper.ExpandEnvironmentVariable("ANSYS_SYSDIR");
            // A value of "intel" in any letter case is renamed to "win32"; Platform later becomes
            // part of DLLlocation.
            if ("intel" == Platform.ToLower())
                Platform = "win32";

            // Folder of the running assembly, used as the default for both executable paths.
            string code = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            // No difference with directories for MasterPath for now, but prepared for future change
            MasterPath = code;
            SlavePath = code;
        }

        /// <summary>
        /// LoadLinuxData and LoadWindowsData set AppdataLocationOld equal to AppdataLocation. So
        /// the GUID subfolder added below for non-ExD runs is applied only to AppdataLocation, and
        /// the old value stays the base folder.
        /// </summary>
        public void LoadData(Arguments args)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                LoadLinuxData(args);
            else
                LoadWindowsData(args);

            if (!args.ExD)
            {
                // A new GUID per call gives each non-ExD run its own folder, for example
                // %APPDATA%\<guid> on Windows.
                AppdataLocation = Program.AutodynWrapper.CombinePaths(AppdataLocation, Guid.NewGuid().ToString());
            }
            if (args.Verbose)
            {
                Console.WriteLine(AppdataLocation);
            }
            // Uses a second GUID, separate from the appdata one. For ExD runs this value is
            // replaced by AppdataLocation, so both point at the same folder.
            SharedAppDataDir = Program.AutodynWrapper.CombinePaths(WorkingDirectory, "SharedAppData", Guid.NewGuid().ToString());
            if(args.ExD)
            {
                SharedAppDataDir = AppdataLocation;
            }
        }

        private void LoadLinuxData(Arguments args)
        {
            // A bare file name such as "model.ad" has an empty directory part, so the process's
            // current directory is used.
            WorkingDirectory = Path.GetDirectoryName(args.Ident);
            if (String.IsNullOrEmpty(WorkingDirectory))
                WorkingDirectory = Environment.CurrentDirectory;

            string prec = (args.DoublePrecision) ? "_dp" : "";
            if (args.ExD)
            {
                // Under ExD, both executable paths move from the assembly folder to the
                // aisol/CommonFiles/<ANSYS_SYSDIR> tree, expanded with %NAME% syntax.
                MasterPath = Environment.ExpandEnvironmentVariables("%AWP_ROOT" + Program.AnsysVersion + "%/aisol/CommonFiles/%ANSYS_SYSDIR%");
                SlavePath = Environment.ExpandEnvironmentVariables("%AWP_ROOT" + Program.AnsysVersion + "%/aisol/CommonFiles/%ANSYS_SYSDIR%");
                ExecutableName = "ansys.solvers.autodyn.exe";
                SlaveExecutableName = "ansys.solvers.autodyn.slave.exe";
            }
            else
            {
                // No extension on Linux. A double-precision run gives "autodyn_dp" followed by
                // Program.AnsysVersion.
                ExecutableName = "autodyn" + prec + Program.AnsysVersion;
                SlaveExecutableName = "adslave" + prec + Program.AnsysVersion;
            }

            string USER_PROFILE = Program.AutodynWrapper.ExpandEnvironmentVariable("HOME");
            // Resolves to $HOME/.mw/Application Data.
            AppdataLocation = Program.AutodynWrapper.CombinePaths(USER_PROFILE, ".mw", "Application Data");
            AppdataLocationOld = AppdataLocation;

            MpiData = new MpiData(args.MpiType, args.Verbose, args.MachinesWithSlaves, args.ExD);
            AisolAutodyn = Program.AutodynWrapper.CombinePaths("aisol", "CommonFiles");

            // With Ident "/runs/model.ad" and Cycle 100 this gives "-i ./model.ad -c 100". The
            // "./" form relies on WorkingDirectory being the folder that holds Ident.
            AdditionalArguments = String.Format("-i ./{0} -c {1}", Path.GetFileName(args.Ident), args.Cycle);
        }

        private void LoadWindowsData(Arguments args)
        {
            // Unlike Linux, the Windows working directory is the assembly's folder, not the input
            // file's folder.
            WorkingDirectory = MasterPath;

            // Appended before ".exe". For example, ExD with double precision gives
            // "Ansys.Solvers.AUTODYNDP.exe" and "Ansys.Solvers.AUTODYN.SlaveDP.exe".
            string prec = (args.DoublePrecision) ? "DP" : "";
            if (args.ExD)
            {
                ExecutableName = "Ansys.Solvers.AUTODYN" + prec + ".exe";
                SlaveExecutableName = "Ansys.Solvers.AUTODYN.Slave" + prec + ".exe";
                AisolAutodyn = "aisol\\bin\\";
            }
            else
            {
                ExecutableName = "AUTODYN" + prec + ".exe";
                SlaveExecutableName = "adslave" + prec + ".exe";
                AisolAutodyn = "aisol\\AUTODYN\\";
            }
            AppdataLocation = Program.AutodynWrapper.ExpandEnvironmentVariable("APPDATA");
            AppdataLocationOld = AppdataLocation;

            AdditionalArguments = "";

            MpiData = new MpiData(args.MpiType, args.Verbose, args.MachinesWithSlaves, args.ExD);

            // Appended after MpiData is built, so the constructor's own file checks add ".exe"
            // themselves. Validate's mpiexec check uses this suffixed name.
            MpiData.MpiJobSubmitter = MpiData.MpiJobSubmitter + ".exe";
            // "job" becomes "job.exe"; the empty default becomes ".exe".
            MpiData.ClusterJobSubmitter = MpiData.ClusterJobSubmitter + ".exe";

            // ExD cluster runs launch through mpiexec.exe instead of the cluster job tool. This
            // matches the constructor, which gave ExD "mscluster" the direct mpiexec flags.
            if (args.ExD && args.MpiType == "mscluster")
            {
                MpiData.ClusterJobSubmitter = MpiData.MpiJobSubmitter;
            }

            String ANSYS_ROOT = Program.AutodynWrapper.ExpandEnvironmentVariable("AWP_ROOT" + Program.AnsysVersion);
            // Gives ANSYS_ROOT\aisol\AUTODYN\<Platform>\MPI\<mpiType>; "mscluster" reuses the
            // "msmpi" folder.
            DLLlocation = Program.AutodynWrapper.CombinePaths(ANSYS_ROOT, "aisol", "AUTODYN", Platform, "MPI", args.MpiType);
            if (args.MpiType == "mscluster")
                DLLlocation = Program.AutodynWrapper.CombinePaths(ANSYS_ROOT, "aisol", "AUTODYN", Platform, "MPI", "msmpi");
            
            IntelLibFolder1 = Path.Combine(ANSYS_ROOT, "tp", "IntelCompiler", "2015.0.179", "winx64");
            IntelLibFolder2 = Path.Combine(ANSYS_ROOT, "tp", "IntelMKL", "2017.2.187", "winx64");
        }

        /// <summary>
        /// Checks the expected install layout. On Windows without ExD, a MasterPath of
        /// ...\aisol\AUTODYN\&lt;platform&gt; passes: its parent is "AUTODYN" and that folder's
        /// parent is "aisol". The grandparent is checked only when the parent matches. The launcher
        /// file is checked only when slaves are set.
        /// </summary>
        public void Validate(Arguments args)
        {
            string checkingParentName = "";
            string checkingParentParentName = "";

            DirectoryInfo masterDir = new DirectoryInfo(MasterPath);
           
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {            
                if (args.ExD)
                {
                    checkingParentName = "CommonFiles";
                    checkingParentParentName = "aisol";
                }
                else
                {
                    checkingParentName = "bin";
                    checkingParentParentName = "autodyn";
                }
            }
            else
            {
                checkingParentName = (args.ExD) ? "bin" : "AUTODYN";
                checkingParentParentName = "aisol";
            }

            if (CheckDirectoryParentName(masterDir, checkingParentName))
            {
                CheckDirectoryParentName(masterDir.Parent, checkingParentParentName);
            }

            // Check for existence of various elements
            if (!Directory.Exists(this.WorkingDirectory))
                Program.ErrorHandler.PrintError("AD_Error_WorkingDirectoryDoesntExist", this.WorkingDirectory);
        
            // Master and slave executables are checked separately because LoadLinuxData can move
            // both paths away from the assembly folder.
            if (!File.Exists(Program.AutodynWrapper.CombinePaths(MasterPath, ExecutableName)))
                Program.ErrorHandler.PrintError("AD_Error_CannotLocateExecutableIn", ExecutableName, MasterPath);

            if (!File.Exists(Program.AutodynWrapper.CombinePaths(SlavePath, SlaveExecutableName)))
                Program.ErrorHandler.PrintError("AD_Error_CannotLocateExecutableIn", SlaveExecutableName, SlavePath);
            
            // Check for existance of mpiexec
            if (args.IfSlavesSet && !File.Exists(Program.AutodynWrapper.CombinePaths(MpiData.MPILocation, MpiData.MpiJobSubmitter)))
                Program.ErrorHandler.PrintError("AD_Error_CannotFindMpiJobSubmitterInLocation", MpiData.MpiJobSubmitter, MpiData.MPILocation);
        }

        /// <summary>
        /// Looks only at the last segment of the parent's path, not the full path.
        /// </summary>
        private bool CheckDirectoryParentName(DirectoryInfo childDirectory, String parentName)
        {
            bool result = false;

            DirectoryInfo parentDir = childDirectory.Parent;
            // Compares the parent's own name with ordinal, case-sensitive equality, so a parent
            // named "bin" does not match "Bin".
            if (parentDir.Name == parentName)
            {
                result = true;
            }

            return result;
        }
    }
}
