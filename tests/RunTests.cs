/*
 * Runs the built wrapper end to end with the stubs tree as the solver root, and checks the lines
 * that the started programs print: their names, arguments, folder, APPDATA and MPI type. A serial
 * run starts the master directly; -slaves, -sc and -machines go through mpirun with an applfile,
 * which -savetemp or -st keeps so that KeptApplfile can read it back. Each test gets a fresh
 * Wrapper folder, deleted in Dispose.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace AUTODYNWRAPPER.Tests
{
    /// <summary>
    /// The wrapper's runs, through the built wrapper and the stand-ins of the solver and mpirun.
    /// </summary>
    public class RunTests : IDisposable
    {
        private readonly Wrapper wrapper = new Wrapper();
        /// <summary>
        /// Slaves given by count run on this machine, so the mpirun host lines and applfile lines
        /// carry its name.
        /// </summary>
        private readonly string host = Environment.MachineName;

        public void Dispose()
        {
            wrapper.Dispose();
        }

        /// <summary>
        /// Multiline makes ^ and $ match at each line, so the count is the number of lines on which
        /// a program reported a start.
        /// </summary>
        private static int Count(string output, string pattern)
        {
            return Regex.Matches(output, pattern, RegexOptions.Multiline).Count;
        }

        private static string[] KeptApplfile(string output)
        {
            // Run's finally block prints this line only when temporary files are kept; Trim drops
            // a trailing carriage return that (.*) would otherwise capture.
            string folder = Regex.Match(output, "Temporary files kept in (.*)").Groups[1].Value.Trim();
            return File.ReadAllLines(Path.Combine(folder, "applfile"));
        }

        [Fact]
        public void SerialRunStartsTheMasterInTheModelFolder()
        {
            string model = wrapper.Model("model_5.ad");

            (int exitCode, string output) = wrapper.Run(model);

            Assert.Equal(0, exitCode);
            // The master gets the model relative to its own folder and the cycle 5 taken from
            // after the last '_' of the name.
            Assert.Contains("autodyn182: args [-i ./model_5.ad -c 5] folder [" + wrapper.Folder + "] APPDATA [" + wrapper.Home + "/.mw/Application Data/", output);
            // Exactly one per-run folder is made under the home's application data folder.
            Assert.Single(Directory.GetDirectories(Path.Combine(wrapper.Home, ".mw", "Application Data")));
            Assert.DoesNotContain("adslave182", output);
        }

        [Fact]
        public void CycleOptionOverridesTheCycleOfTheName()
        {
            (int exitCode, string output) = wrapper.Run(wrapper.Model("model_5.ad"), "-cycle", "7");

            Assert.Equal(0, exitCode);
            // The -cycle value 7 replaces the 5 read from the name.
            Assert.Contains("autodyn182: args [-i ./model_5.ad -c 7]", output);
        }

        [Fact]
        public void FormattedModelRunsUnlessAPlainModelOfItsNameIsBeside()
        {
            string model = wrapper.Model("model_5.ad_formatted");
            Assert.Contains("autodyn182: args [-i ./model_5.ad_formatted -c 5]", wrapper.Run(model).Output);

            // Once model_5.ad sits beside model_5.ad_formatted, the same run is refused.
            wrapper.Model("model_5.ad");
            (int exitCode, string output) = wrapper.Run(model);

            Assert.NotEqual(0, exitCode);
            Assert.Contains("cannot run beside 'model_5.ad'", output);
        }

        [Fact]
        public void SlavesRunUnderMpirunFromTheKeptApplfile()
        {
            (int exitCode, string output) = wrapper.Run(wrapper.Model("model_5.ad"), "-slaves", "2", "-savetemp");

            Assert.Equal(0, exitCode);
            // One mpirun line starts the master, and the two slaves come from a single applfile
            // line, checked below.
            Assert.Equal(1, Count(output, "^mpirun: host " + host + ": \\S*/autodyn182 -i ./model_5.ad -c 5"));
            Assert.Equal(2, Count(output, "^mpirun: host " + host + ": \\S*/adslave182$"));
            // Both the master and the slaves report ibmmpi, the default MPI type.
            Assert.Equal(1, Count(output, "^autodyn182: args \\[-i ./model_5.ad -c 5\\] .*\\[ibmmpi\\]"));
            Assert.Equal(2, Count(output, "^adslave182: args \\[\\] .*\\[ibmmpi\\]"));
            string[] applfile = KeptApplfile(output);
            // The applfile holds the master line first and then one line per machine, here with
            // -np 2.
            Assert.Equal(2, applfile.Length);
            Assert.Contains("-h " + host + " -np 2 ", applfile[1]);
        }

        [Fact]
        public void ScRunsLikeSlavesAndLeavesNoTemporaryFiles()
        {
            (int exitCode, string output) = wrapper.Run(wrapper.Model("model_5.ad"), "-sc", "2");

            Assert.Equal(0, exitCode);
            Assert.Contains("-sc will be", output);
            Assert.Equal(2, Count(output, "^adslave182: "));
            // Without -savetemp, Run deletes its temporary folder in the finally block; TMPDIR
            // points at this tmp folder, so nothing may be left there.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(wrapper.Folder, "tmp")));
        }

        [Fact]
        public void MachinesRunOneSlaveLineEachWithTheirFolders()
        {
            string slaves = Directory.CreateDirectory(Path.Combine(wrapper.Folder, "slaves")).FullName;
            File.Copy(Path.Combine(Wrapper.Root, "stubs", "solver"), Path.Combine(slaves, "adslave182"));

            (int exitCode, string output) = wrapper.Run(wrapper.Model("model_5.ad"), "-machines", "127.0.0.1:2:" + slaves + ",localhost:1", "-st");

            Assert.Equal(0, exitCode);
            string[] applfile = KeptApplfile(output);
            Assert.Equal(3, applfile.Length);
            // A machine given with a folder runs the slave program from that folder, quoted.
            Assert.EndsWith("-h 127.0.0.1 -np 2 \"" + slaves + "/adslave182\"", applfile[1]);
            // The localhost entry is expected to turn into this machine's name in upper case.
            Assert.Contains("-h " + host.ToUpper() + " -np 1 ", applfile[2]);
            // Only a machine without a folder warns, and the default folder is used for it.
            Assert.Contains("Warning: No slave folder is known on machine '" + host.ToUpper() + "'", output);
            Assert.DoesNotContain("machine '127.0.0.1'", output);
            Assert.Equal(3, Count(output, "^adslave182: "));
        }

        [Fact]
        public void FailingSlaveFailsTheRun()
        {
            string slaves = Directory.CreateDirectory(Path.Combine(wrapper.Folder, "slaves")).FullName;
            // A slave that exits with 3 must make the whole run fail.
            File.WriteAllText(Path.Combine(slaves, "adslave182"), "#!/bin/sh\nexit 3\n");
            File.SetUnixFileMode(Path.Combine(slaves, "adslave182"), UnixFileMode.UserRead | UnixFileMode.UserExecute);

            (int exitCode, string output) = wrapper.Run(wrapper.Model("model_5.ad"), "-machines", "localhost:1:" + slaves);

            Assert.NotEqual(0, exitCode);
            // The master is still started before the run fails.
            Assert.Contains("autodyn182: args", output);
        }

        [Fact]
        public void ExdSerialRunStartsTheExdMaster()
        {
            (int exitCode, string output) = wrapper.Run(wrapper.Model("model_5.ad"), "-exd");

            Assert.Equal(0, exitCode);
            // -exd swaps the master program and still runs it in the model folder.
            Assert.Contains("ansys.solvers.autodyn.exe: args [-i ./model_5.ad -c 5] folder [" + wrapper.Folder + "]", output);
        }

        [Fact]
        public void ExdMachinesRunThroughTheWorkbenchLauncher()
        {
            (int exitCode, string output) = wrapper.Run(wrapper.Model("model_5.ad"), "-exd", "-machines", "localhost:1:127.0.0.1:2", "-st");

            Assert.Equal(0, exitCode);
            string[] applfile = KeptApplfile(output);
            Assert.Equal(3, applfile.Length);
            // Each applfile line, master and slaves alike, starts through the workbench launcher.
            Assert.All(applfile, line => Assert.Contains("/aisol/.workbench -cmd \"", line));
            // Under -exd the master gets the model without -i and the total slave count, three
            // here, as -sc.
            Assert.EndsWith("ansys.solvers.autodyn.exe\" ./model_5.ad -c 5 -sc 3", applfile[0]);
            Assert.Contains("ansys.solvers.autodyn.exe: args [./model_5.ad -c 5 -sc 3]", output);
            // Three slaves report in all: the sum of the counts in the -machines value.
            Assert.Equal(3, Count(output, "^ansys.solvers.autodyn.slave.exe: args \\[\\]"));
        }

        [Fact]
        public void ExdDirNamesTheModelFolder()
        {
            string folder = Path.GetDirectoryName(wrapper.Model("exd/model_5.ad"));

            (int exitCode, string output) = wrapper.Run("model_5.ad", "-exd", "-dir", folder);

            Assert.Equal(0, exitCode);
            Assert.Contains("ansys.solvers.autodyn.exe: args [-i ./model_5.ad -c 5] folder [" + folder + "]", output);
        }

        [Fact]
        public void VerbosePrintsTheVerboseLinesAndSaveVerboseSavesThem()
        {
            string model = wrapper.Model("model_5.ad");
            string saved = Path.Combine(wrapper.Folder, "model_5.verbose");

            Assert.Contains("MPI_ROOT (ENV VAR) = ", wrapper.Run(model, "-verbose").Output);
            // -verbose alone prints the verbose lines but saves no file.
            Assert.False(File.Exists(saved));
            Assert.DoesNotContain("MPI_ROOT", wrapper.Run(model).Output);

            Assert.Contains("MPI_ROOT (ENV VAR) = ", wrapper.Run(model, "-saveverbose").Output);
            // -saveverbose saves the lines to the model's name with the .verbose extension, in the
            // model folder.
            Assert.Contains("Running IBM MPI using; ", File.ReadAllText(saved));
        }

        [Fact]
        public void BetaReachesTheMaster()
        {
            (int exitCode, string output) = wrapper.Run(wrapper.Model("model_5.ad"), "-beta", "-slaves", "1");

            Assert.Equal(0, exitCode);
            // Run appends the beta flag in lower case to the master's extra arguments; the slave's
            // arguments stay empty.
            Assert.Contains("autodyn182: args [-i ./model_5.ad -c 5 -beta]", output);
            Assert.Contains("adslave182: args []", output);
        }

        [Fact]
        public void IntelMpiOnLinuxRunsWithIbmMpi()
        {
            (int exitCode, string output) = wrapper.Run(wrapper.Model("model_5.ad"), "-mpi", "intelmpi", "-slaves", "1");

            Assert.Equal(0, exitCode);
            // On Linux intelmpi falls back to ibmmpi with a notice, and the run still succeeds.
            Assert.Contains("MPI Type not supported on Linux. Using the default value, ibmmpi", output);
            Assert.Contains("adslave182: args [] folder [" + wrapper.Folder + "] APPDATA [", output);
            Assert.Contains("MELMEDEX_EXD_MPI_TYPE [ibmmpi]", output);
        }

        [Fact]
        public void DoubleRunsTheDoublePrecisionPrograms()
        {
            string model = wrapper.Model("model_5.ad");

            // -double picks the double-precision master for a serial run, and below also the
            // double-precision slave.
            Assert.Contains("autodyn_dp182: args [-i ./model_5.ad -c 5]", wrapper.Run(model, "-double").Output);
            string output = wrapper.Run(model, "-double", "-slaves", "1").Output;
            Assert.Contains("autodyn_dp182: args [-i ./model_5.ad -c 5]", output);
            Assert.Contains("adslave_dp182: args []", output);
        }

        [Fact]
        public void WhitespacesRebuildsAModelPathSplitAtSpaces()
        {
            wrapper.Model("my big model_3.ad");

            (int exitCode, string output) = wrapper.Run("-c", "2", "-whitespaces", "1,1", "-i", "my", "big", "model_3.ad", "-c", "9");

            Assert.Equal(0, exitCode);
            // The later -c 9 wins over both the earlier -c 2 and the cycle 3 of the name.
            Assert.Contains("autodyn182: args [-i ./my big model_3.ad -c 9] folder [" + wrapper.Folder + "]", output);
        }

        [Fact]
        public void ModelWithoutAFolderRunsInTheCurrentFolder()
        {
            wrapper.Model("model_5.ad");

            (int exitCode, string output) = wrapper.Run("model_5.ad");

            Assert.Equal(0, exitCode);
            // A model name without a folder is run in the wrapper's working folder.
            Assert.Contains("autodyn182: args [-i ./model_5.ad -c 5] folder [" + wrapper.Folder + "]", output);
        }
    }
}
