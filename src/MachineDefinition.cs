namespace AUTODYNWRAPPER
{
    /// <summary>
    /// A machine given with -slaves or -machines: how many slaves it runs and, if given, the folder
    /// of its slave program.
    /// </summary>
    internal struct MachineDefinition
    {
        /// <summary>
        /// The number of slaves to start on the machine.
        /// </summary>
        public int numSlaves;

        /// <summary>
        /// The folder of the slave program on the machine, or null when none was given.
        /// </summary>
        public string autodynPath;
    }
}
