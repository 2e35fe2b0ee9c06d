/*
 * Shared constants: the product name and version, contact details, the lookup domain and the TCP
 * port used for login.
 */
namespace Quasalin
{
  public static class Global
  {
    public const string NAME_VERSION = "HostReporter 1.0";
    public const string NX_COMPANY = "Example Company";
    public const string NX_HOMEPAGE = "http://www.nx.example";
    public const string NX_EMAIL = "support@nx.example";
    public const string NSLOOKUP_DOMAIN = "nx.example";
    public const int LOGIN_PORT = 4400;
  }
}
