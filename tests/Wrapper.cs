using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace AUTODYNWRAPPER.Tests
{
    /// <summary>
    /// Runs the built wrapper from a fresh folder of its own, with the stand-ins' tree as the
    /// solver's root, as the README's start command does.
    /// </summary>
    internal sealed class Wrapper : IDisposable
    {
        /// <summary>
        /// The root of the clone, which holds the stand-ins.
        /// </summary>
        public static readonly string Root = FindRoot();

        /// <summary>
        /// The folder the wrapper runs in, where the models are made.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("wrapper-test").FullName;

        /// <summary>
        /// The home folder of the run, which holds the application data.
        /// </summary>
        public string Home => Path.Combine(Folder, "home");

        /// <summary>
        /// Makes an empty model file in the folder and returns its full path.
        /// </summary>
        public string Model(string name)
        {
            string path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "");
            return path;
        }

        /// <summary>
        /// Runs the wrapper with the arguments and returns its exit code and all that it and the
        /// stand-ins printed.
        /// </summary>
        public (int ExitCode, string Output) Run(params string[] args)
        {
            string dll = Path.Combine(Root, "src", Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory), "AutodynWrapper.dll");
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add(dll);
            foreach (string arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }
            Directory.CreateDirectory(Path.Combine(Folder, "tmp"));
            startInfo.Environment["AWP_ROOT182"] = Path.Combine(Root, "stubs");
            startInfo.Environment["ANSYS_SYSDIR"] = "linx64";
            startInfo.Environment["HOME"] = Home;
            startInfo.Environment["TMPDIR"] = Path.Combine(Folder, "tmp");
            startInfo.Environment.Remove("EXD_MPI_ROOT");
            using (Process process = Process.Start(startInfo))
            {
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + error.Result);
            }
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        private static string FindRoot()
        {
            string folder = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
            {
                folder = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(folder));
            }
            return folder;
        }
    }
}
