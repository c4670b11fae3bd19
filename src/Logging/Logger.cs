/*
 * Writes trace lines to the console, each prefixed with the name of the type given at
 * construction.
 */
using System;

namespace KRT2Manager.Logging
{
  public class Logger
  {
    private Type loggingType;

    public Logger(Type loggingType)
    {
      this.loggingType = loggingType;
    }

    public void Trace(string trace)
    {
      Console.WriteLine(loggingType.Name + ": " + trace);
    }

    public void Trace(string trace, params object[] fmtParams)
    {
      // Braces in trace that don't match fmtParams make String.Format throw.
      Console.WriteLine(loggingType.Name + ": " + String.Format(trace, fmtParams));
    }
  }
}
