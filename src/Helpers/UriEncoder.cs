using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Braravik.Connector.SharePoint.Helpers
{
    public static class UriEncoder
    {
        // characters that SharePoint refuses in file and attachment names
        private const string InvalidSharepointNameCharacters = "\"*:<>?/\\|#%";

        public static string EncodeSharepointFileName(string fileName)
        {
            return string.Concat(fileName.Select(c => InvalidSharepointNameCharacters.IndexOf(c) < 0
                ? c.ToString()
                : "%" + ((int)c).ToString("X2", CultureInfo.InvariantCulture)));
        }

        public static string EncodeSharepointAttachmentName(string fileName)
        {
            return new string(fileName.Select(c => InvalidSharepointNameCharacters.IndexOf(c) < 0 ? c : '_').ToArray());
        }

        public static string Encode(string value)
        {
            return Uri.EscapeDataString(value);
        }

        /// <summary>
        /// Turns each %HH of an encoded column title into the _x00HH_ of SharePoint's internal names
        /// </summary>
        public static string EncodeSharepointColumnName(string encodedTitle)
        {
            return Regex.Replace(encodedTitle, "%([0-9A-Fa-f]{2})", "_x00$1_");
        }
    }
}
