/*
 * Windows-only xUnit tests for Lib, which write to HKLM and so need rights to change that hive.
 * The last test runs HostReporter.exe under mono through the nx-server helper. It checks the login
 * line the program sends, that the program stops on the stop file, and the state and log files it
 * leaves behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Win32;
using Quasalin;
using Xunit;

public class LibTests
{
  /// <summary>
  /// This is the same key GetUnameRegistry reads, minus the hive prefix that Registry.LocalMachine
  /// supplies.
  /// </summary>
  private const string LOGON_UI = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\LogonUI";

  private static void SetLastLoggedOnUser(string user)
  {
    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LOGON_UI))
    {
      key.SetValue("LastLoggedOnUser", user);
      key.Flush();
    }
  }

  private static void RemoveLastLoggedOnUser()
  {
    // DeleteValue throws if the value is already gone, so this call must be paired with a matching
    // set.
    Registry.LocalMachine.OpenSubKey(LOGON_UI, true).DeleteValue("LastLoggedOnUser");
  }

  [Theory]
  [InlineData("0.0.0.0", true)]
  [InlineData("255.255.255.255", true)]
  [InlineData("256.1.1.1", false)]
  [InlineData("1.2.3", false)]
  [InlineData("1.2.3.4.5", false)]
  [InlineData("::1", false)]
  public void IsValidIPv4(string ip, bool valid)
  {
    Assert.Equal(valid, Lib.IsValidIPv4(ip));
  }

  [Theory]
  [InlineData("10.0.0.0", true)]
  [InlineData("11.0.0.0", false)]
  [InlineData("172.16.0.0", true)]
  [InlineData("172.31.255.255", true)]
  [InlineData("172.15.255.255", false)]
  [InlineData("172.32.0.0", false)]
  [InlineData("192.168.0.0", true)]
  [InlineData("192.169.0.0", false)]
  public void IsPrivateIp(string ip, bool isPrivate)
  {
    Assert.Equal(isPrivate, Lib.IsPrivateIp(ip));
  }

  [Fact]
  public void ReadTextFileOfAMissingFileIsEmpty()
  {
    Assert.Equal("", Lib.ReadTextFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())));
  }

  [Fact]
  public void HostnameToIpv4ResolvesFromTheHostsFileOrGivesEmpty()
  {
    Assert.Equal("127.0.0.1", Lib.HostnameToIpv4("localhost"));
    // The .invalid top-level domain never resolves, so the lookup fails and the method returns "".
    Assert.Equal("", Lib.HostnameToIpv4(new string('x', 64) + ".invalid"));
  }

  [Fact]
  public void LoginEncodingsMatchKnownValues()
  {
    Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Lib.MD5Hash("abc"));
    Assert.Equal("YWJj", Lib.Base64Encode("abc"));
    // "é" becomes the two UTF-8 bytes C3 A9, which encode to "w6k=".
    Assert.Equal("w6k=", Lib.Base64Encode("\u00e9"));
  }

  [Fact]
  public void GetUnameRegistryDropsTheDomain()
  {
    SetLastLoggedOnUser("TEST\\Alice");
    try
    {
      Assert.Equal("Alice", Lib.GetUnameRegistry());
    }
    finally
    {
      RemoveLastLoggedOnUser();
    }
    // Once the value is removed, the registry default "" comes back.
    Assert.Equal("", Lib.GetUnameRegistry());
  }

  [Fact]
  public void SockPrintLineSendsTheLineAndSurvivesAClosedPort()
  {
    // Port 0 lets the OS pick a free port, which is read back on the next lines.
    TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
    // The connection completes in the listener's backlog, so the send finishes before
    // AcceptTcpClient runs.
    Lib.SockPrintLine("127.0.0.1", port, "hello", 2000);
    using (TcpClient client = listener.AcceptTcpClient())
    {
      Assert.Equal("hello", new StreamReader(client.GetStream()).ReadLine());
    }
    listener.Stop();
    // With the listener stopped, the connection is refused. The test passes as long as no
    // exception escapes.
    Lib.SockPrintLine("127.0.0.1", port, "hello", 2000);
  }

  [Fact]
  public void ReportsTheUserToTheNxServerUntilStopped()
  {
    string home = AppDomain.CurrentDomain.BaseDirectory;
    string log = NxPath.LOG_FILENAME + ResourceStringLoader.LookupString(21332);
    // This is the exact line the server helper is expected to echo on its standard output.
    string login = string.Format(ResourceStringLoader.LookupString(21252), Lib.MD5Hash("tester"), Lib.Base64Encode("tester"));
    Directory.CreateDirectory(NxPath.LOG_PATH);
    File.WriteAllText(log + "0", "");
    File.WriteAllText(log + "9", "");
    // The old state files are deleted so the final assertions only see values written in this run.
    File.Delete(NxPath.LASTDNS_FILE);
    File.Delete(NxPath.LASTUSER_FILE);
    SetLastLoggedOnUser("TEST\\Tester");
    ProcessStartInfo info = new ProcessStartInfo(Path.Combine(home, "../../../../stubs/nx-server"), "mono " + Path.Combine(home, "HostReporter.exe"));
    info.UseShellExecute = false;
    info.RedirectStandardOutput = true;
    try
    {
      using (Process server = Process.Start(info))
      {
        // The task scans output until the expected line appears. It returns null if the stream
        // ends first.
        Task<string> received = Task.Run(() =>
        {
          string line;
          do
          {
            line = server.StandardOutput.ReadLine();
          }
          while (line != null && line != login);
          return line;
        });
        received.Wait(30000);
        // The stop file makes the program exit. The test requires that exit within 10 seconds.
        File.WriteAllText(NxPath.STOP_FILE, "");
        Assert.True(server.WaitForExit(10000));
        Assert.Equal(login, received.Result);
      }
    }
    finally
    {
      RemoveLastLoggedOnUser();
    }
    Assert.Equal("10.77.0.1", Lib.ReadTextFile(NxPath.LASTDNS_FILE));
    Assert.Equal("Tester", Lib.ReadTextFile(NxPath.LASTUSER_FILE));
    // The program is expected to remove the log ending in "0" while keeping the one ending in "9".
    Assert.False(File.Exists(log + "0"));
    Assert.True(File.Exists(log + "9"));
  }
}
