using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;

namespace AUTODYNWRAPPER
{
    /// <summary>
    /// Holds the parsed command line. ReadArguments fills it and Validate then checks it and
    /// normalises MpiType.
    /// </summary>
    internal class Arguments
    {
        /// <summary>
        /// The Cycle number to run the input .ad model from.
        /// </summary>
        public int Cycle { get; set; }

        /// <summary>
        /// The Cycle number to run the input .ad model from.
        /// </summary>
        public int CycleOverride { get; set; }

        /// <summary>
        /// The number of machines with slaves on it.
        /// </summary>
        public int NumberMachinesWithSlaves { get; set; }

        /// <summary>
        /// Determines if the VERBOSE/V argument was entered in the command line.
        /// </summary>
        public bool Verbose { get; set; }

        /// <summary>
        /// Determines if the SAVE_VERBOSE/SV argument was entered in the command line.
        /// </summary>
        public bool SaveVerbose { get; set; }

        /// <summary>
        /// Determines if the SAVE_TEMP/ST argument was entered in the command line.
        /// </summary>
        public bool SaveTemp { get; set; }

        /// <summary>
        /// Determines if the DOUBLE argument was entered in the command line.
        /// </summary>
        public bool DoublePrecision { get; set; }

        /// <summary>
        /// Determines if the -NOINPUT argument was entered in the command line.
        /// </summary>
        public bool NoInput { get; set; }

        /// <summary>
        /// Determines if the slaves are set via the command line.
        /// </summary>
        public bool IfSlavesSet { get; set; }

        /// <summary>
        /// Determines if the beta/betadev/nobeta are set by the user.
        /// </summary>
        public Beta BetaFlag { get; set; }

        /// <summary>
        /// The name of the input AD file: defaulted to DEFAULT_0.ad.
        /// </summary>
        public string Ident { get; set; }

        /// <summary>
        /// The list of machine names and inputted paths if set via the -s option.
        /// </summary>
        public Dictionary<string, MachineDefinition> MachinesWithSlaves { get; set; }

        /// <summary>
        /// The mpi type to be used: defaulted to IBM mpi.
        /// </summary>
        public string MpiType { get; set; }

        /// <summary>
        /// The cluster nodes if set.
        /// </summary>
        public string ClusNodes { get; set; }

        /// <summary>
        /// The number of slaves if set via the -slaves option.
        /// </summary>
        public string ClusterNumSlaves { get; set; }

        /// <summary>
        /// If the machine names/paths are set via the -machines option.
        /// </summary>
        public bool IfMachinesUsed { get; set; }

        /// <summary>
        /// If the exd option is set via the -exd option.
        /// </summary>
        public bool ExD { get; set; }

        /// <summary>
        /// Argument position containing whitespace information.
        /// </summary>
        public int whiteSpaceArg { get; set; }

        /// <summary>
        /// Number of beta options entered.
        /// </summary>
        public int NumberBetaOptions { get; set; }

        /// <summary>
        /// Determine if the MPI type has been set.
        /// </summary>
        public bool MPITypeSet { get; set; }

        public string dir { get; set; }

        public Arguments()
        {
            Cycle = 0;
            // int.MaxValue marks that no -cycle was given, so Validate keeps the cycle parsed from
            // the file name.
            CycleOverride = int.MaxValue;
            NumberMachinesWithSlaves = 0;
            Verbose = false;
            SaveVerbose = false;
            SaveTemp = false;
            DoublePrecision = false;
            NoInput = false;
            Ident = "Default_0.ad";
            BetaFlag = Beta.NoBeta;
            MachinesWithSlaves = new Dictionary<string, MachineDefinition>();
            MpiType = "ibmmpi";
            ClusNodes = "";
            IfSlavesSet = false;
            ClusterNumSlaves = "";
            IfMachinesUsed = false;
            ExD = false;
            whiteSpaceArg = 0;
            NumberBetaOptions = 0;
            MPITypeSet = false;
            dir = "";
        }

        /// <summary>
        /// Method that reads the user inputted arguments from the command line and stores them.
        /// </summary>
        /// <param name="args">The Command line args.</param>
        public void ReadArguments(string[] args)
        {
            int argsLength = args.Length;

            for (int argsIndex = 0; argsIndex < argsLength; argsIndex++)
            {
                // Switches are matched in lower case, but their values are read from the original
                // args with their case preserved.
                string currArg = args[argsIndex].ToLower();

                switch (currArg)
                {
                    case "-double":
                        DoublePrecision = true;
                        break;

                    case "-machines":
                        
                        if (IfSlavesSet)
                        {
                            Program.ErrorHandler.PrintError("SlavesAlreadySet");
                        }
                        // Checks that a value follows -machines. If PrintError returns instead of
                        // stopping, the next line indexes past the end of args.
                        if (argsLength < argsIndex + 2)
                        {
                            Program.ErrorHandler.PrintError("MachineArgumentError");
                        }

                        string input = args[argsIndex + 1];
                        // Every "localhost" is replaced so that the host keys compare against
                        // Environment.MachineName elsewhere.
                        input = Regex.Replace(input, "localhost", Environment.MachineName, RegexOptions.IgnoreCase);
                        // The ExD value read here comes from flags parsed so far, so -exd must
                        // come before -machines to select the ':'-only format.
                        MachinesWithSlaves = GetMachineDefinitionsFromArgument(input, ExD);
                        NumberMachinesWithSlaves = MachinesWithSlaves.Count;
                        argsIndex++;
                        IfMachinesUsed = true;
                        IfSlavesSet = true;
                        break;

                    case "-slaves":
                    case "-s":
                    case "-sc":
                        if (currArg == "-sc")
                        {
                            Console.WriteLine("Please use -slaves, -sc will be depricated");
                        }

                        if (IfSlavesSet)
                        {
                            Program.ErrorHandler.PrintError("SlavesAlreadySet");
                        }

                        // The value is taken without a bounds check, so a trailing -slaves with no
                        // value throws IndexOutOfRangeException.
                        argsIndex++;
                        // Slaves go on the local machine only. Add throws if a machine with this
                        // name is already present.
                        MachinesWithSlaves.Add(Environment.MachineName, CreateMachineDefinition(args[argsIndex]));
                        NumberMachinesWithSlaves++;
                        IfSlavesSet = true;
                        // The raw string is kept for the cluster command, which uses it as the
                        // slave process count.
                        ClusterNumSlaves = args[argsIndex];
                        break;

                    case "-mpi":
                        if (MPITypeSet)
                        {
                            Program.ErrorHandler.PrintError("MPITypeAlreadySet");
                        } 
                        argsIndex++;
                        MPITypeSet = true;
                        MpiType = args[argsIndex];
                        break;

                    case "-nodes":
                        argsIndex++;
                        ClusNodes = args[argsIndex];
                        break;

                    case "-beta":
                        BetaFlag = Beta.Beta;
                        NumberBetaOptions++;
                        break;

                    case "-betadev":
                        BetaFlag = Beta.BetaDev;
                        NumberBetaOptions++;
                        break;

                    case "-nobeta":
                        BetaFlag = Beta.NoBeta;
                        NumberBetaOptions++;
                        break;

                    case "-noinput":
                        NoInput = true;
                        break;

                    case "-input":
                    case "-i":
                        argsIndex++;

                        // Only Unix with an earlier -whitespaces rebuilds a split path.
                        // GetUnixCmdLineInp consumes the extra args, and the loop index skips past
                        // them.
                        if ((Environment.OSVersion.Platform == PlatformID.Unix) && (whiteSpaceArg != 0))
                        {
                            argsIndex = GetUnixCmdLineInp(argsIndex, args);
                        }
                        else
                        {
                            Ident = args[argsIndex];
                        }
                        break;

                    case "-cycle":
                    case "-c":
                        argsIndex++;
                        try
                        {
                            CycleOverride = Convert.ToInt32(args[argsIndex]);
                        }
                        catch
                        {
                            Program.ErrorHandler.PrintError("AD_Error_CycleArgumentMustBeAnInteger", args[argsIndex]);
                        }
                        break;

                    case "-st":
                    case "-savetemp":
                        SaveTemp = true;
                        break;

                    case "-sv":
                    case "-saveverbose":
                        Verbose = true;
                        SaveVerbose = true;
                        break;

                    case "-v":
                    case "-verbose":
                        Verbose = true;
                        break;

                    case "-exd":
                        ExD = true;
                        break;

                    case "-whitespaces":
                        argsIndex++;
                        // Stores the position of the value, not the value, so GetUnixCmdLineInp
                        // can read the comma-separated gap counts later.
                        whiteSpaceArg = argsIndex;
                        break;

                    case "-dir":
                        argsIndex++;

                        // The directory is set only when "-exd", in any case, appears in args.
                        // Otherwise dir stays "" and Ident is left unprefixed by Path.Combine.
                        if (args.Contains("-exd", StringComparer.OrdinalIgnoreCase))
                        {
                            dir = args[argsIndex];
                        }

                        // Strips a leading two-character prefix, as in "./", before joining with
                        // dir. A name such as ".x" would lose a real character.
                        if (Ident[0] == '.')
                        {
                            Ident = Ident.Remove(0, 2);
                        }
                        Ident = Path.Combine(dir, Ident);
                        break;

                    default:
                        // A bare first argument is taken as the input model.
                        if(argsIndex == 0)
                        {
                            Ident = args[argsIndex];
                        }
                        else if (System.IO.Path.GetExtension(args[argsIndex]) == ".rst" || (System.IO.Path.GetExtension(args[argsIndex]) == ".adf"))
                        {
                            Program.ErrorHandler.PrintWarning("AD_Warning_ArgumentNotHandled", args[argsIndex]);
                        }
                        else
                        {
                            Program.ErrorHandler.PrintError("AD_Error_UnknownArgument", args[argsIndex]);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Rebuilds an input path that the shell split at spaces. With a -whitespaces value such as
        /// "1,2", the pieces a, b, c.ad become "a b  c.ad": the Nth count is the number of spaces
        /// put before the (N+1)th piece. Ident gets the "-whitespaces ..." form only when some gap
        /// is wider than one space. Returns the index of the last argument consumed.
        /// </summary>
        private int GetUnixCmdLineInp(int argsIndex, string[] args)
        {

            bool setW = false;


            //If whitespce
            if (whiteSpaceArg > 0)
            {

                Ident = args[argsIndex];
                int WsOffset = 0;
                string spaces = null;
                int whiteSpaces = 0;
                string[] ws = args[whiteSpaceArg].Split(',');

                // Appends pieces until the name ends in ".ad" or args runs out. Too few counts
                // make ws[WsOffset] throw.
                while (!Ident.ToLower().EndsWith(".ad"))
                {
                    argsIndex++;

                    if (argsIndex == args.Length)
                    {
                        break;
                    }

                    whiteSpaces = Convert.ToInt32(ws[WsOffset]);
                    if (whiteSpaces > 1)
                    {
                        setW = true;
                    }

                    for (int j = 0; j < whiteSpaces; j++)
                    {
                        spaces += @" ";
                    }

                    Ident = Ident + spaces + args[argsIndex];
                    spaces = null;
                    WsOffset++;

                }
                if (setW)
                {
                    Ident = "-whitespaces " + args[whiteSpaceArg] + " \"" + Ident + "\"";
                }
            }
            //no whitspace arg, non-spaced path 
            else
            {
                // Single-argument path: this branch is not reached from ReadArguments, because
                // that only calls the method when whiteSpaceArg is non-zero. It converts runs of
                // spaces into counts, e.g. "a  b c" gives "2,1".
                if (args[argsIndex].Contains(" "))
                {

                    Ident = null;
                    string path = args[argsIndex];
                    int sCounter = 0;
                    foreach (char c in path)
                    {
                        if (c == ' ')
                        {
                            sCounter++;
                        }
                    }

                    int[] spaceIndexA = new int[sCounter];
                    sCounter = 0;

                    //get index of pos of spaces in a way I can use them!
                    for (int i = 0; i < path.Length; i++)
                    {
                        if (path[i] == ' ')
                        {
                            spaceIndexA[sCounter] = i;
                            sCounter++;

                        }

                    }

                    int[] nSpaces = new int[sCounter];
                    int count = 0;

                    //process spaces with values of indecies in 'sequential;y'
                    for (int i = 0; i < sCounter; i++)
                    {
                        nSpaces[i] = 1;
                    }
                    // Adjacent space indices extend the current run, and a gap starts a new run.
                    // count ends as the number of runs minus one.
                    for (int i = 0; i < sCounter; i++)
                    {
                        if (i + 1 < sCounter)
                        {
                            if ((spaceIndexA[i]).Equals(spaceIndexA[i + 1] - 1))
                            {
                                nSpaces[count]++;
                            }
                            else
                            {
                                count++;
                            }

                        }
                    }
                    for (int k = 0; k <= count; k++)
                    {
                        if (Ident != null) { Ident = Ident + @","; }
                        Ident = Ident + nSpaces[k];
                        if (nSpaces[k] > 1) { setW = true; }
                    }
                    if (setW)
                    {
                        // A path that has only single spaces is just quoted. A wider gap adds the
                        // counts so the run can be rebuilt later.
                        Ident = "-whitespaces " + Ident + " \""+args[argsIndex]+"\"";
                    }
                    else{
                        Ident = "\"" + args[argsIndex] + "\"";
                    }
                }
                else
                {
                    Ident = "\"" + args[argsIndex] + "\"";
                }
            }//end no whitespace arg case   
            return argsIndex;
        }

        /// <summary>
        /// Method that validates the user input arguments are valid.
        /// </summary>
        public void Validate()
        {
            // Comparison is case-sensitive, so ".AD" is rejected.
            string ext = Path.GetExtension(Ident);

            if (".ad" != ext && ".ad_formatted" != ext)
            {
                Program.ErrorHandler.PrintError("AD_Error_InputFileNotAdmodel", Path.GetFileName(Ident));
            }

            //Retrieve the cycle from the input string.
            string cycleWithExt = Path.GetFileNameWithoutExtension(Ident);
            // The cycle is the text after the last '_' in the file name, e.g. "model_120.ad" gives
            // 120. With no '_' the whole name is parsed.
            int lastUnderscore = cycleWithExt.LastIndexOf("_") + 1;
            string stringCycle = cycleWithExt.Substring(lastUnderscore);
            try
            {
                Cycle = Convert.ToInt32(stringCycle);
            }
            catch
            {
                Program.ErrorHandler.PrintError("AD_Error_InputFileNameDoesntContainCycleNumber", stringCycle);
            }

            // If the user defined a cycle to run from use this value
            if (CycleOverride != int.MaxValue)
            {
                Cycle = CycleOverride;
            }

            if (Cycle < 0)
            {
                Program.ErrorHandler.PrintError("AD_Error_CycleNumberInvalid", Cycle.ToString(CultureInfo.InvariantCulture));
            }

            if (!NoInput && !File.Exists(Ident))
            {
                Program.ErrorHandler.PrintError("AD_Error_InputFileDoesNotExist", Ident);
            }

            if (NoInput && Environment.OSVersion.Platform == PlatformID.Unix)
            {
                Program.ErrorHandler.PrintError("AD_Error_NoInputNotAllowedOnLinux");
            }

            // PCMPI is no longer supported so default to IBMmpi if it's used.
            if(MpiType == "pcmpi")
            {
                MpiType = "ibmmpi";
            }

            if (!ValidateMpiFlavour(MpiType))
            {
                Program.ErrorHandler.PrintError("AD_Error_InputMPIinvalid", MpiType, Path.GetFileName(Ident));
            }

            // Linux only supports ibmmpi so no need to change the value before import
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                if (MpiType != "ibmmpi")
                {
                    MpiType = "ibmmpi";
                    Console.WriteLine("MPI Type not supported on Linux. Using the default value, ibmmpi");
                }
            }

            // A .ad_formatted input must not sit beside a .ad of the same base name, e.g.
            // x_0.ad_formatted with x_0.ad.
            if (@".ad_formatted" == ext)
            {
                // Confirm a model with this title hasn't already been created, or if it has 
                // is not a formatted model.
                string dirPath = Path.GetDirectoryName(Ident);
                string currentDirectory = Environment.CurrentDirectory;
                string folderPath = String.IsNullOrEmpty(dirPath) ? currentDirectory : dirPath;
                string fileName = cycleWithExt + ".ad";
                if (File.Exists(Program.AutodynWrapper.CombinePaths(folderPath, fileName)))
                {
                    Program.ErrorHandler.PrintError("AD_Error_InputFileDuplicate", Ident, fileName, folderPath);
                }
            }

            // -nodes only makes sense for mscluster, and mscluster takes nodes instead of
            // -machines.
            if (MpiType != "mscluster" && ClusNodes != "")
            {
                Program.ErrorHandler.PrintError("AD_Error_NodesSetForNonClusterRun");
            }

            if (MpiType == "mscluster" && IfMachinesUsed)
            {
                Program.ErrorHandler.PrintError("AD_Error_UseNodesInputForCluster");
            }

            // Validate connection to remote machines
            foreach (KeyValuePair<string, MachineDefinition> pair in MachinesWithSlaves)
            {
                using Ping pingSender = new Ping();
                PingOptions options = new PingOptions();

                // Use the default Ttl value which is 128,
                // but change the fragmentation behavior.
                options.DontFragment = true;

                // Create a buffer of 32 bytes of data to be transmitted.
                string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                byte[] buffer = Encoding.ASCII.GetBytes(data);
                const int timeout = 120;
                PingReply reply = null;
                try
                {
                    reply = pingSender.Send(pair.Key, timeout, buffer, options);
                }
                catch (Exception e)
                {
                    if (Verbose)
                    {
                        Program.ErrorHandler.PrintError("AD_Error_PingFailed", pair.Key, e.ToString());
                    }
                    else
                    {
                        Program.ErrorHandler.PrintError("AD_Error_RemoteMachineError");
                    }
                }

                // reply is null here if Send threw and PrintError returned.
                if (reply.Status != IPStatus.Success)
                {
                    if (Verbose)
                    {
                        Program.ErrorHandler.PrintError("AD_Error_RemoteMachineNotAccessible", pair.Key, reply.Status.ToString());
                    }
                    else
                    {
                        Program.ErrorHandler.PrintError("AD_Error_RemoteMachineError");
                    }
                }
            }

            // -beta, -betadev and -nobeta are mutually exclusive, and repeating any of them also
            // counts.
            if (NumberBetaOptions > 1)
            {
                Program.ErrorHandler.PrintError("NoBetaOptions");
            }
        }
        
        /// <summary>
        /// Method that parses the input machine definitions.
        /// </summary>
        private static Dictionary<string, MachineDefinition> GetMachineDefinitionsFromArgument(string argument, bool exd)
        {
            Dictionary<string, MachineDefinition> machineList = new Dictionary<string, MachineDefinition>();

            if (exd && !argument.Contains(","))
            {
                string[] args = argument.Split(':');
                // Takes pairs of entries. An odd count makes args[i + 1] go past the end.
                for (int i = 0; i < args.Length; i++, i++)
                {
                    if (!machineList.ContainsKey(args[i]))
                    {
                        MachineDefinition machine = CreateMachineDefinition(args[i + 1]);
                        machineList.Add(args[i], machine);
                    }
                    else
                    {
                        Program.ErrorHandler.PrintError("MachineDefinition");
                    }
                }
            }
            else
            {
                string[] machines = argument.Split(',');

                foreach (string s in machines)
                {
                    string[] input = s.Split(':');

                    // Rejoins the path split on ':' (drive letters), so that input[2] holds the
                    // whole path.
                    if (input.Length > 3)
                    {
                        for (int i = 3; i < input.Length; i++)
                        {
                            input[2] = input[2] + ":" + input[i];
                        }
                    }

                    if (input.Length < 2)
                    {
                        Program.ErrorHandler.PrintError("MachineArgumentError");
                    }
                    else
                    {
                        MachineDefinition machine = input.Length == 2 ? CreateMachineDefinition(input[1]) : CreateMachineDefinition(input[1], input[2]);

                        if (machineList.ContainsKey(input[0].Trim().ToUpper()))
                        {
                            Program.ErrorHandler.PrintError("MachineDefinition");
                        }
                        else
                        {
                            machineList.Add(input[0].Trim().ToUpper(), machine);
                        }
                    }
                }
            }
            return machineList;
        }


        /// <summary>
        /// Validates the given MPI flavour (string format) from the command line arguments.
        /// </summary>
        /// <returns>True if the MPI flavour is valid, false otherwise.</returns>
        public bool ValidateMpiFlavour(string mpiFlavour)
        {
            switch (mpiFlavour)
            {
                case @"intelmpi":
                case @"msmpi":
                case @"ibmmpi":
                case @"mscluster":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Creates a machine definition from the provided input.
        /// </summary>
        private static MachineDefinition CreateMachineDefinition(string slaves, string path)
        {
            // A non-numeric or non-positive slave count is reported. The default of 0 comes back
            // only if PrintError returns.
            MachineDefinition machine = default(MachineDefinition);
            machine.numSlaves = 0;
            try
            {
                machine.numSlaves = Convert.ToInt32(slaves);
            }
            catch
            {
                Program.ErrorHandler.PrintError("AD_Error_SlavesArgumentMustBeAnInteger", slaves);
            }

            if (machine.numSlaves <= 0)
            {
                Program.ErrorHandler.PrintError("AD_Error_SlavesArgumentMustBeBiggerThanZero");
            }
            machine.autodynPath = path;
            return machine;
        }

        /// <summary>
        /// Creates a machine definition from the provided input.
        /// </summary>
        private static MachineDefinition CreateMachineDefinition(string slaves)
        {
            return CreateMachineDefinition(slaves, null);
        }
    }
}
