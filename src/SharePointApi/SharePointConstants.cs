/*
 * Shared constants: the type name of taxonomy fields and the file extensions that SharePoint
 * blocks.
 */
namespace Braravik.Connector.SharePoint.SharePointApi
{
    public static class SharePointConstants
    {
        public const string TaxonomyFieldTypeString = "TaxonomyFieldType";

        // file types that SharePoint blocks
        public static readonly string[] InvalidSharepointFileExtensions = { ".ashx", ".asmx", ".json", ".soap", ".svc", ".xamlx" };
    }
}
