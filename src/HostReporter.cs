/*
 * Runs a console loop that, about once a minute, finds a DNS address, keeps it only if it is a
 * valid private IPv4 address, looks up the current user name, and sends a line built from that
 * name to that address on Global.LOGIN_PORT. When a lookup fails, the DNS address and the user
 * fall back to the last values saved in text files. GetConfiguration sets nxIP and isPrivateIP,
 * which Process and DoSend read later in the same cycle. The loop ends only when a stop file
 * appears.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using log4net;
using Quasalin;

class HostReporter 
{
  private ILog logger;
  private bool isPrivateIP;
  /// <summary>
  /// Set together with isPrivateIP by GetConfiguration: the private address when the flag is true,
  /// empty when it is false.
  /// </summary>
  private string nxIP = "";

  public HostReporter() 
  {
    Lib.InitAll();
    this.logger = LogManager.GetLogger(typeof(HostReporter));
  }

  public string FindDnsAddress() 
  {
    NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
    foreach (NetworkInterface adapter in adapters) 
    {
      // This returns the first valid IPv4 server of the adapters that are up, in order, or empty
      // if there is none.
      if (adapter.OperationalStatus == OperationalStatus.Up) 
      {
        foreach (IPAddress ip in adapter.GetIPProperties().DnsAddresses) 
        {
          string address = ip.ToString();
          if (Lib.IsValidIPv4(address)) 
          {
            return address;
          }
        }
      }
    }
    return "";
  }

  public string ExtractFirstIp(string s) 
  {
    Regex re = new Regex(ResourceStringLoader.LookupString(20758));
    MatchCollection mc = re.Matches(s);
    if (mc.Count > 0) 
    {
      return mc[0].ToString();
    }
    return "";
  }

  private string NxDns() 
  {
    // The resolved address of Global.NSLOOKUP_DOMAIN is tried first, then the first up adapter's
    // DNS server, and finally the address saved by an earlier run.
    string lastDNS = Lib.HostnameToIpv4(Global.NSLOOKUP_DOMAIN);
    logger.InfoFormat("NSLookup : {0}", lastDNS);
    if (string.IsNullOrEmpty(lastDNS)) 
    {
      lastDNS = FindDnsAddress();
      logger.InfoFormat("Current DNS : {0}", lastDNS);
    }
    if (!string.IsNullOrEmpty(lastDNS)) 
    {
      Lib.WriteTextFile(NxPath.LASTDNS_FILE, lastDNS);
    } 
    else 
    {
      logger.Info("NSLookup failed, will try again in 10s");
      lastDNS = Lib.ReadTextFile(NxPath.LASTDNS_FILE);
    }
    return lastDNS;
  }
  
  private void GetConfiguration() 
  {
    string ip = NxDns();
    // A public or malformed address clears nxIP, so a failed cycle never sends to the previous
    // address.
    if (!string.IsNullOrEmpty(ip) && Lib.IsValidIPv4(ip)) 
    {
      if (Lib.IsPrivateIp(ip)) 
      {
        nxIP = ip;
        this.isPrivateIP = true;
        logger.InfoFormat("Using configuration for private network : {0}", nxIP);
        return;
      }
    }
    this.isPrivateIP = false;
    nxIP = "";
  }

  private string LastUser() 
  {
    // find loged user
    string user = Lib.GetUnameRegistry();
    if (string.IsNullOrEmpty(user)) 
    {
      user = Lib.GetUnameTasklist();
      if (!string.IsNullOrEmpty(user)) 
      {
        logger.InfoFormat("uname -tasklist : {0}", user);
      } 
    }
    else 
    {
      logger.InfoFormat("uname -registry failed; trying tasklist : {0}", user);
    }
    if (!string.IsNullOrEmpty(user)) 
    {
      Lib.WriteTextFile(NxPath.LASTUSER_FILE, user);
    } 
    else 
    {
      logger.Info("UnameWin failed (registry, tasklist), will try again in 10s");
      user = Lib.ReadTextFile(NxPath.LASTUSER_FILE);
    }

    return user;
  }

  private void DoSend(string user) 
  {
    // The name is lowercased before it is hashed and encoded, so different casings of one name
    // produce the same data.
    string data = string.Format(ResourceStringLoader.LookupString(21252), Lib.MD5Hash(user.ToLower()), Lib.Base64Encode(user.ToLower()));

    logger.Info("SendTcpIp::data : " + data);

    // Process calls this only while isPrivateIP is true, so nxIP holds this cycle's private
    // address.
    Lib.SockPrintLine(nxIP, Global.LOGIN_PORT, data, 2000);
  }
  private void RemoveOldLogs()
  {
    DateTime removeDay = DateTime.Now.AddDays(-10);  // remove all logs older than (now - 10)
    // The cutoff uses the same resource-table format as the dates in log names, so an ordinal
    // string compare can stand in for a date compare.
    string strDate = removeDay.ToString(ResourceStringLoader.LookupString(21343));
    // find all .log
    foreach (string file in Directory.GetFiles(NxPath.LOG_PATH))
    {
      // After NxPath.LOG_FILENAME and the extension are removed from the path, the remainder is
      // compared with the cutoff, and files that sort lower are deleted.
      if (file.Contains(ResourceStringLoader.LookupString(21332)) && file.Replace(NxPath.LOG_FILENAME + ResourceStringLoader.LookupString(21332), "").CompareTo(strDate) < 0)
      {
        logger.InfoFormat("Logs : deleting old log file : {0}", file);
        File.Delete(file);
      }
    }
  }

  private void Process() 
  {
    int count = 0;
    while (true) 
    {
      logger.InfoFormat("{0}");
      GetConfiguration();
      logger.Info("configurationDb.GetConfiguration() thread:");
      string user = LastUser();
      logger.Info("LastUser() thread:");
      if (isPrivateIP && !string.IsNullOrEmpty(user)) 
      {
        logger.InfoFormat("Sending userlogin {0}", user);
        DoSend(user);
      } 
      else 
      {
        logger.ErrorFormat("Cannot send userlogin (configuration or user error) : {0}/{1}", nxIP, user);
      }
      // Sixty one-second sleeps give about a minute between cycles while checking for the stop
      // file every second.
      for (int i = 0; i < 60; i++) 
      {
        // sleep for 1 second increments so we may stop faster
        Thread.Sleep(1000);
        // check for stop command
        if (File.Exists(NxPath.STOP_FILE)) 
        {
          logger.Info("Detected stop file; cleaning and shutting down");
          File.Delete(NxPath.STOP_FILE);
          Environment.Exit(-1);
        }
      }
      // count is checked before it is incremented, so logs are pruned first on the 62nd cycle and
      // then every 61 cycles.
      if (count > 60)
      { 
        RemoveOldLogs();
        count = 0;
      }
      count++;
    }
  }

  private void Init()
  {
    Console.WriteLine(ResourceStringLoader.LookupString(21403));
    Console.WriteLine(Global.NAME_VERSION);
    Console.WriteLine("-= " + Global.NX_COMPANY);
    Console.WriteLine("-= " + Global.NX_HOMEPAGE);
    Console.WriteLine("-= " + Global.NX_EMAIL);
    Console.WriteLine(ResourceStringLoader.LookupString(21403));
    logger.InfoFormat("Starting {0}", Global.NAME_VERSION);

    // A stop file left over from an earlier run is removed here, otherwise Process would exit
    // within a second of starting.
    if (File.Exists(NxPath.STOP_FILE)) 
    {
      logger.Info("Detected and removed stop file located at start");
      File.Delete(NxPath.STOP_FILE);
    }
    RemoveOldLogs();
    // Process never returns, so Start and Main block here until the stop file ends the process.
    Process();
  }

  public void Start()
  {
    Init();
  }

  static void Main(string[] args)
  {
    HostReporter logon = new HostReporter();
    logon.Start();
  }
}
