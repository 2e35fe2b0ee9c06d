// Stand-in for the shipped program's hidden string table: each id stands for its own digits.
namespace Quasalin
{
  public static class ResourceStringLoader
  {
    public static string LookupString(int id)
    {
      return id.ToString();
    }
  }
}
