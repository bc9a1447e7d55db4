// Stand-in for Nemerle.Core.MatchFailureException from the Nemerle standard library,
// which NuGet does not serve: StalkerDBStream.Seek throws it for an unknown SeekOrigin.
using System;

namespace Nemerle.Core
{
    public class MatchFailureException : Exception
    {
    }
}
