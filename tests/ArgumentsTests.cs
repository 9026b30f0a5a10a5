/*
 * Runs the built wrapper on bad command lines and checks that each ends with an "Error: " line
 * naming its problem and a nonzero exit code, and that an unhandled extra argument only warns.
 * xUnit makes a new instance for each test, so each test gets its own Wrapper folder, which
 * Dispose deletes.
 */
using Xunit;

namespace AUTODYNWRAPPER.Tests
{
    /// <summary>
    /// The command-line rules of Arguments.ReadArguments and Arguments.Validate, through the built
    /// wrapper.
    /// </summary>
    public class ArgumentsTests : System.IDisposable
    {
        private readonly Wrapper wrapper = new Wrapper();

        public void Dispose()
        {
            wrapper.Dispose();
        }

        /// <summary>
        /// The rows are split at single spaces, so no row may hold a name with a space; bare names
        /// resolve against the wrapper's working folder.
        /// </summary>
        [Theory]
        [InlineData("model_5.ad -foo", "Unknown argument '-foo'")]
        [InlineData("model_5.txt", "is not a .ad or .ad_formatted model")]
        [InlineData("model.ad", "no cycle number after its last '_': 'model'")]
        [InlineData("missing_5.ad", "'missing_5.ad' does not exist")]
        [InlineData("model_5.ad -cycle x", "cycle must be an integer, not 'x'")]
        [InlineData("model_5.ad -slaves 0", "must be bigger than zero")]
        [InlineData("model_5.ad -slaves x", "slaves must be an integer, not 'x'")]
        [InlineData("model_5.ad -slaves 1 -slaves 2", "slaves are already set")]
        [InlineData("model_5.ad -slaves 1 -machines localhost:1", "slaves are already set")]
        [InlineData("model_5.ad -machines localhost:1,LOCALHOST:2", "given more than once")]
        [InlineData("model_5.ad -mpi ibmmpi -mpi ibmmpi", "MPI type is already set")]
        [InlineData("model_5.ad -mpi openmpi", "The MPI type 'openmpi' given for 'model_5.ad' is invalid")]
        [InlineData("model_5.ad -machines nohost.invalid:1", "cannot be reached")]
        [InlineData("model_5.ad -beta -betadev", "only one of -beta, -betadev and -nobeta")]
        [InlineData("model_5.ad -noinput", "-noinput is not allowed on Linux")]
        [InlineData("model_5.ad -nodes node1", "-nodes is only allowed with -mpi mscluster")]
        public void BadInputIsRefusedWithItsOwnMessage(string args, string message)
        {
            // Both models exist so that each row fails on its argument alone: model.ad then fails
            // only for its missing cycle number, and missing_5.ad is never made.
            wrapper.Model("model_5.ad");
            wrapper.Model("model.ad");

            (int exitCode, string output) = wrapper.Run(args.Split(' '));

            // PrintError writes this prefix to stderr and exits with code 1; Run joins stderr onto
            // stdout, so one search covers both.
            Assert.Contains("Error: ", output);
            Assert.Contains(message, output);
            Assert.NotEqual(0, exitCode);
        }

        [Fact]
        public void RestartFileArgumentWarnsAndGoesOn()
        {
            string model = wrapper.Model("model_5.ad");

            (int exitCode, string output) = wrapper.Run(model, "model_5.rst");

            // PrintWarning does not exit, so the run still reaches the solver and returns the
            // solver's exit code of 0.
            Assert.Contains("Warning: The argument 'model_5.rst' is not handled", output);
            Assert.Equal(0, exitCode);
        }
    }
}
