using System.Configuration;
using System.Reflection;

namespace RtmFitter.Tests
{
    /// <summary>
    /// Mono's ConfigurationManager.RefreshSection does nothing and keeps the configuration it read
    /// first; dropping that cached copy lets AppSettings see what was saved, as it does on Windows.
    /// </summary>
    static class Settings
    {
        public static void Refresh()
        {
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            FieldInfo cached = system.GetType().GetField("cfg", BindingFlags.Instance | BindingFlags.NonPublic);
            if (cached != null)
                cached.SetValue(system, null);
        }
    }
}
