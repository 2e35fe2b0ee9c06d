/*
 * Fixed file locations under the program's base directory: the log folder and log file prefix, the
 * last DNS result, the last user, and a stop marker file.
 */
using System;
using System.IO;

namespace Quasalin
{
  public static class NxPath
  {
    /// <summary>
    /// Static initializers run in textual order, so HOME must stay above the paths built from it.
    /// </summary>
    private static readonly string HOME = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string LOG_PATH = Path.Combine(HOME, "logs");
    public static readonly string LOG_FILENAME = Path.Combine(LOG_PATH, "HostReporter");
    public static readonly string LASTDNS_FILE = Path.Combine(HOME, "lastdns.txt");
    public static readonly string LASTUSER_FILE = Path.Combine(HOME, "lastuser.txt");
    public static readonly string STOP_FILE = Path.Combine(HOME, "stop");
  }
}
