/*
 * Per-use settings that add to the base connection data the run-time URL, destination library and
 * folder, mapping library title, file name, overwrite flag and fields, with Fields starting as an
 * empty list rather than null.
 */
using System.Collections.Generic;

namespace Braravik.Connector.SharePoint.SharePointApi
{
    public class SharePointSettings : SharePointSettingsBase
    {
        public string RunTimeUrl { get; set; }
        public string DestinationLibraryTitle { get; set; }
        public string DestinationFolder { get; set; }
        public string MappingLibraryTitle { get; set; }
        public string FileName { get; set; }
        public bool Overwrite { get; set; }
        public List<SharePointLibraryField> Fields { get; set; } = new List<SharePointLibraryField>();
    }
}
