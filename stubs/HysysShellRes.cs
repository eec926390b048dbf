// Stand-in for the host program's localized shell strings (HysysShellRes); only the string
// that OdfParser.LoadResourceDll shows is here.
namespace AspenTech.AspenHysys.Localization
{
    public static class HysysShellRes
    {
        public static string ShutdownAspenHysysApplication
        {
            get { return "A required support file could not be verified. The application will shut down."; }
        }
    }
}
