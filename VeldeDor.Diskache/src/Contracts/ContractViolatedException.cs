/*
 * Exception thrown by Contract.Assert when a checked condition is false.
 */
using System;

namespace VeldeDor.Diskache.Contracts
{
    public sealed class ContractViolatedException : Exception
    {
        public ContractViolatedException(string message) : base(message) { }
    }
}
