// Stands in for the Business Data Catalog's infrastructure (Microsoft.Office.Server.ApplicationRegistry.Infrastructure):
// an entity instance's identifier values as one string and back. This stand-in's own reversible form: per value its
// TypeCode and its invariant text (URI-escaped), joined by '/', e.g. "9:42/18:Contoso".
using System;
using System.Globalization;
using System.Linq;

namespace Microsoft.Office.Server.ApplicationRegistry.Infrastructure
{
    public static class EntityInstanceIdEncoder
    {
        public static string EncodeEntityInstanceId(object[] identifierValues)
        {
            return string.Join("/", identifierValues.Select(v => (int)Convert.GetTypeCode(v) + ":" + Uri.EscapeDataString(Convert.ToString(v, CultureInfo.InvariantCulture))));
        }

        public static object[] DecodeEntityInstanceId(string encodedId)
        {
            return encodedId.Split('/').Select(p => p.Split(new[] { ':' }, 2)).Select(p => Convert.ChangeType(Uri.UnescapeDataString(p[1]), (TypeCode)int.Parse(p[0], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
