// Stand-in for the CyriBex.Core text table (Lang): the fallback text is used, with its {0} places filled.
using System.Globalization;

namespace CyriBex.Core
{
    public static class Lang
    {
        public static string T(string key, string fallback, params object[] args)
            => args == null || args.Length == 0 ? fallback : string.Format(CultureInfo.InvariantCulture, fallback, args);

        public static string Derived(string key, string value, params object[] args) => T(key, value, args);
    }
}
