namespace AUTODYNWRAPPER
{
    /// <summary>
    /// The beta switch chosen with -beta, -betadev or -nobeta.
    /// </summary>
    internal enum Beta
    {
        Beta,
        BetaDev,
        NoBeta
    }
}
