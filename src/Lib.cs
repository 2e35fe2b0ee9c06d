/*
 * Static helpers for the reporting program: log setup, IPv4 checks, DNS resolution, small
 * text-file state, finding the logged-on user's name, hashing and encoding, and sending one line
 * over TCP. Failed lookups, process runs and sends are logged rather than thrown, and they yield
 * an empty string or a plain return. InitAll attaches the file appender those log messages go to.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace Quasalin
{
  public static class Lib
  {
    private static readonly ILog logger = LogManager.GetLogger(typeof(Lib));

    public static void InitAll()
    {
      Directory.CreateDirectory(NxPath.LOG_PATH);
      FileAppender appender = new FileAppender();
      // The file name is LOG_FILENAME plus a looked-up string, followed by the current time
      // formatted with a second looked-up format string.
      appender.File = NxPath.LOG_FILENAME + ResourceStringLoader.LookupString(21332) + DateTime.Now.ToString(ResourceStringLoader.LookupString(21343));
      appender.Layout = new PatternLayout("%date %level %message%newline");
      // ActivateOptions must come after File and Layout are set, because it is what applies them.
      appender.ActivateOptions();
      BasicConfigurator.Configure(appender);
    }

    public static bool IsValidIPv4(string s)
    {
      IPAddress ip;
      return Regex.IsMatch(s, "^[0-9]{1,3}(\\.[0-9]{1,3}){3}$") && IPAddress.TryParse(s, out ip);
    }

    public static bool IsPrivateIp(string ip)
    {
      // The argument must already be a valid address, because Parse throws on bad input.
      byte[] b = IPAddress.Parse(ip).GetAddressBytes();
      // This covers the private ranges 10/8, 172.16/12 and 192.168/16. For example, 172.31.x.x is
      // private and 172.32.x.x is not.
      return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
    }

    public static string HostnameToIpv4(string name)
    {
      try
      {
        foreach (IPAddress ip in Dns.GetHostAddresses(name))
        {
          if (ip.AddressFamily == AddressFamily.InterNetwork)
          {
            return ip.ToString();
          }
        }
      }
      catch (SocketException e)
      {
        logger.InfoFormat("Lookup of {0} failed : {1}", name, e.Message);
      }
      return "";
    }

    public static void WriteTextFile(string path, string text)
    {
      File.WriteAllText(path, text);
    }

    public static string ReadTextFile(string path)
    {
      return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    private static string WithoutDomain(string user)
    {
      // When there is no backslash, LastIndexOf returns -1, so Substring(0) keeps the whole name.
      // "TEST\Alice" gives "Alice".
      return user.Substring(user.LastIndexOf('\\') + 1);
    }

    public static string GetUnameRegistry()
    {
      // A missing value yields the default "". A missing key yields null, which Convert.ToString
      // turns into "".
      return WithoutDomain(Convert.ToString(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\LogonUI", "LastLoggedOnUser", "")));
    }

    public static string GetUnameTasklist()
    {
      try
      {
        ProcessStartInfo info = new ProcessStartInfo("tasklist", "/v /fo csv /nh /fi \"imagename eq explorer.exe\"");
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        using (Process tasklist = Process.Start(info))
        {
          // Only the first explorer.exe row is used. In verbose CSV output, the seventh field is
          // the user name. Output is read to the end before WaitForExit so a full pipe cannot
          // stall the child.
          string[] columns = tasklist.StandardOutput.ReadToEnd().Split('\n')[0].Split(new string[] { "\",\"" }, StringSplitOptions.None);
          tasklist.WaitForExit();
          // When no process matches, tasklist prints a message without field separators, so there
          // is one column and the method returns "".
          if (columns.Length >= 7)
          {
            return WithoutDomain(columns[6].Trim('"'));
          }
        }
      }
      catch (Exception e)
      {
        logger.InfoFormat("tasklist failed : {0}", e.Message);
      }
      return "";
    }

    public static string MD5Hash(string s)
    {
      using (MD5 md5 = MD5.Create())
      {
        // The result is 32 lowercase hex digits; "abc" gives 900150983cd24fb0d6963f7d28e17f72.
        return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLower();
      }
    }

    public static string Base64Encode(string s)
    {
      return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
    }

    public static void SockPrintLine(string ip, int port, string line, int timeoutMs)
    {
      try
      {
        using (TcpClient client = new TcpClient())
        {
          // A refused connection surfaces from Wait as an AggregateException. GetBaseException
          // unwraps it for the log message.
          if (!client.ConnectAsync(ip, port).Wait(timeoutMs))
          {
            throw new TimeoutException();
          }
          byte[] data = Encoding.UTF8.GetBytes(line + "\n");
          client.GetStream().Write(data, 0, data.Length);
        }
      }
      catch (Exception e)
      {
        logger.ErrorFormat("Cannot send to {0}:{1} : {2}", ip, port, e.GetBaseException().Message);
      }
    }
  }
}
