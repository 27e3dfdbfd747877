// Stand-in for the platform's language resources: only the default language is shipped.
namespace Kingdee.BOS.Resource
{
    public enum SubSystemType { SYSTEM, SCHEDULE, BOS, WPF }

    public static class ResManager
    {
        public static string LoadKDString(string text, string id, SubSystemType subSystem, params object[] args) => text;
    }
}
