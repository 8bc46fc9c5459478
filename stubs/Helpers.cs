// Stand-in for the host's URL helper and log, written from the plug-in's calls; not the host's code.
using System;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class UrlHelper
    {
        public static Uri ExtractUrl(string text)
        {
            return Uri.TryCreate(text, UriKind.Absolute, out var url) ? url : null;
        }
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteInfo(string message)
        {
            Console.WriteLine(message);
        }

        public static void WriteError(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }
    }
}
