namespace VeldeDor.Diskache.Contracts
{
    /// <summary>
    /// Facility for invariants. Use to check assumptions and return values.
    /// </summary>
    public static class Contract
    {
        /// <summary>
        /// Unlike Arg, this throws ContractViolatedException, for broken internal assumptions
        /// rather than bad caller input.
        /// </summary>
        public static void Assert(bool condition, string errorMessage)
        {
            if(!condition)
                throw new ContractViolatedException(errorMessage);
        }
    }
}
