using System;

namespace SolviMex;

/// <summary>
/// Crypt Exception
/// </summary>
internal class CryptException : Exception
{
  public CryptException() { }
}
