// Stand-in for SharpRaven.Data.ErrorLevel from the SharpRaven error-reporting package, which NuGet
// doesn't serve here: only the levels that the tray program uses. No reporting client is rebuilt.
namespace SharpRaven.Data
{
  public enum ErrorLevel
  {
    Fatal,
    Error,
    Warning
  }
}
