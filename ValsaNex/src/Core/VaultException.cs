using System;

namespace ValsaNex.Core;

/// <summary>Raised on any vault problem.</summary>
public sealed class VaultException : Exception
{
    /// <summary>
    /// Carries only a message; no inner exception is passed through.
    /// </summary>
    public VaultException(string m) : base(m) { }
}
