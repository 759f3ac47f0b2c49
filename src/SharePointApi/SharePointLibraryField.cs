/*
 * Plain data for one library field: its key, title, value and type strings, plus two Guid ids.
 */
using System;

namespace Braravik.Connector.SharePoint.SharePointApi
{
    public class SharePointLibraryField
    {
        /// <summary>
        /// The field's internal name
        /// </summary>
        public string Key { get; set; }
        public string Title { get; set; }
        public string Value { get; set; }
        public string Type { get; set; }
        public Guid TermStoreGuid { get; set; }
        public Guid TermSetGuid { get; set; }
    }
}
