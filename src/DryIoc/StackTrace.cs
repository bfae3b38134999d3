/*
 * A minimal StackTrace type whose ToString always returns a fixed message saying stack traces
 * aren't available.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security.Permissions;

// ReSharper disable once CheckNamespace
namespace DryIoc {
  internal class StackTrace {
    public override string ToString() => "<stack trace is not available on this platform>";
  }
}
