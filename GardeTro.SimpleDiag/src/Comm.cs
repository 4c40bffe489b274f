using System;

namespace GardeTro.SimpleDiag
{
    internal class Comm
    {
        internal static string GetVersionText()
        {
            var version = typeof(App).Assembly.GetName().Version!;
            return $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }
}
