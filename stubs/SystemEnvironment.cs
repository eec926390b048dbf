// Stand-in for the host program's SystemEnvironment; only ApplicationName, the caption of
// OdfParser.LoadResourceDll's error box, is here.
using System.Reflection;

namespace AspenTech.AspenHysys.Infrastructure
{
    public static class SystemEnvironment
    {
        // The running program's name, taken from the entry assembly.
        public static string ApplicationName
        {
            get { return Assembly.GetEntryAssembly()?.GetName().Name; }
        }
    }
}
