// Stands in for SharePoint's URL encoding (Microsoft.SharePoint.Utilities.SPHttpUtility), mobile pages (SPMobileUtility)
// and the switch that turns event firing off (SPEventReceiverBase), and declares the namespaces that 003 imports
// without using a type from them.
using System;
using System.Linq;
using System.Text;

namespace Microsoft.SharePoint.Utilities
{
    public static partial class SPHttpUtility
    {
        /// <summary>Percent-encodes what may not stand in a URL path ('#' too unless allowed, non-ASCII as UTF-8 when asked).</summary>
        public static string UrlPathEncode(string urlToEncode, bool allowHashParameter, bool encodeUnicode)
        {
            if (urlToEncode == null) return null;
            var result = new StringBuilder();
            for (int i = 0; i < urlToEncode.Length; i++)
            {
                char c = urlToEncode[i];
                string s = char.IsHighSurrogate(c) && i + 1 < urlToEncode.Length ? urlToEncode.Substring(i++, 2) : c.ToString();
                if (c > 127 ? encodeUnicode : c <= ' ' || c == 127 || "\"%<>\\^`{|}".IndexOf(c) >= 0 || c == '#' && !allowHashParameter)
                    foreach (byte b in Encoding.UTF8.GetBytes(s)) result.Append('%').Append(b.ToString("X2"));
                else result.Append(s);
            }
            return result.ToString();
        }
    }
}

namespace Microsoft.SharePoint.MobileMessage
{
    public static partial class SPMobileUtility
    {
        /// <summary>The mobile pages' path under the current web.</summary>
        public static string GetApplicationPath() => (SPContext.Current?.Web.ServerRelativeUrl.TrimEnd('/') ?? "") + "/_layouts/mobile/";

        /// <summary>The list's mobile view; null when it has none.</summary>
        public static SPView GetMobileViewFromList(SPList list) => list.Views.FirstOrDefault(v => v.MobileView);
    }
}

namespace Microsoft.SharePoint
{
    public partial class SPEventReceiverBase
    {
        [ThreadStatic] static bool disabled;
        /// <summary>Whether list events fire on this thread.</summary>
        public bool EventFiringEnabled { get => !disabled; set => disabled = !value; }
    }

    public partial class SPItemEventReceiver : SPEventReceiverBase { }
}

namespace Microsoft.SharePoint.WebControls { internal static class Namespace { } }

namespace Microsoft.SharePoint.WebPartPages { internal static class Namespace { } }
