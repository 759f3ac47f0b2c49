using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Braravik.Connector.SharePoint.Helpers;
using Braravik.Connector.SharePoint.Properties;
using Braravik.Connector.SharePoint.SharePointApi;
using Braravik.Question.Models;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Xunit;
using File = Microsoft.SharePoint.Client.File;

namespace Braravik.Connector.SharePoint.Tests
{
    public class UploadTests
    {
        /// <summary>
        /// A new GUID for each test instance. Every ClientContext for one URL reaches the same
        /// stored site, so this keeps each test's libraries apart.
        /// </summary>
        private readonly string site = "/sites/" + Guid.NewGuid().ToString("N");
        private readonly ClientContext context;
        private readonly List<string> log = new List<string>();
        /// <summary>
        /// The only question. [Case] in a name, folder or field value becomes C-7, unless
        /// dvMetadataValues gives another value, as D-1 does in the file name test.
        /// </summary>
        private readonly List<ConnectorQuestion> questions = new List<ConnectorQuestion> { new ConnectorQuestion { TagName = "Case", DefaultValue = "C-7" } };
        private readonly SharePointSettings settings;

        public UploadTests()
        {
            // An empty DestinationFolder puts the files in the library root.
            settings = new SharePointSettings { RunTimeUrl = "http://sp.test" + site, UserName = "ann", Password = "secret", DestinationLibraryTitle = "Documents", DestinationFolder = "" };
            // Tests set Credentials to null when they need the upload done without credentials.
            context = new ClientContext(settings.RunTimeUrl) { Credentials = new NetworkCredential("ann", "secret") };
            context.Web.Lists.Add(new ListCreationInformation { Title = "Documents", TemplateType = (int)ListTemplateType.DocumentLibrary });
            context.Web.Lists.Add(new ListCreationInformation { Title = "Tasks", TemplateType = (int)ListTemplateType.GenericList });
            context.ExecuteQuery();
        }

        private static string Document(string name, int size = 100)
        {
            // Each document sits in its own random folder, so the same leaf name can be made again
            // and again. The content is the bytes 0, 1, 2, … wrapping at 256, so the file length
            // equals size.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)i).ToArray());
            return path;
        }

        private void Upload(string document, string name = null, Dictionary<string, string> dvMetadataValues = null)
        {
            CommonFunctions.UploadDocument(settings, log.Add, log.Add, context, document, null,
                CommonFunctions.SharepointUploadStrategy.SharepointStandard, name, questions, dvMetadataValues);
        }

        private Dictionary<string, File> Files(string folder)
        {
            var files = context.Web.GetFolderByServerRelativeUrl(site + folder).Files;
            context.Load(files);
            context.ExecuteQuery();
            return files.ToDictionary(file => file.Name);
        }

        private ListItemCollection Items(string list, string title)
        {
            // Matches items whose Title equals the given text, which is put into the CAML as it
            // stands.
            var items = context.Web.Lists.GetByTitle(list).GetItems(new CamlQuery { ViewXml = "<View><Query><Where><Eq><FieldRef Name='Title' /><Value Type='Text'>" + title + "</Value></Eq></Where></Query></View>" });
            context.Load(items);
            context.ExecuteQuery();
            return items;
        }

        [Fact]
        public void UploadTwice_NumbersTheFilesInTheFolder_SetsTheFields_AndChecksThemIn()
        {
            settings.DestinationFolder = "Cases/[Case]";
            settings.FileName = "[Case] report [UNIQUENUMBER]";
            settings.Fields.Add(new SharePointLibraryField { Key = "Case", Title = "Case", Value = "Case [Case]" });
            var document = Document("letter.pdf");
            Upload(document);
            Upload(document);

            var files = Files("/Documents/Cases/C-7");
            // [UNIQUENUMBER] counts within the destination folder. The first upload gets 0, and
            // the second finds that name taken and gets 1.
            Assert.Equal(new[] { "C-7 report 0.pdf", "C-7 report 1.pdf" }, files.Keys.OrderBy(name => name));
            Assert.All(files.Values, file =>
            {
                Assert.Equal(100, file.Length);
                Assert.Equal("Case C-7", file.ListItemAllFields.FieldValues["Case"]);
                // Each file ends checked in once its fields are set.
                Assert.Equal(CheckOutType.None, file.CheckOutType);
            });
        }

        [Fact]
        public void FileName_ComesFromSettingsThenNameThenDocument_AndFileLeafRefOverrides()
        {
            Upload(Document("own.txt"));
            Upload(Document("own.txt"), "[Case] named");
            settings.FileName = "[Case] set";
            Upload(Document("own.txt"), "[Case] named", new Dictionary<string, string> { { "Case", "D-1" } });
            settings.Fields.Add(new SharePointLibraryField { Key = "FileLeafRef", Value = "[Case] leaf" });
            Upload(Document("own.txt"), "[Case] named");

            // Traced in order: no FileName and no name gives the document's own.txt. The name
            // "[Case] named" gives C-7 named.txt, with the extension taken from the document. A
            // set FileName wins over the name, and D-1 from the metadata gives D-1 set.txt. A
            // FileLeafRef field wins over both and gives C-7 leaf.txt.
            Assert.Equal(new[] { "C-7 leaf.txt", "C-7 named.txt", "D-1 set.txt", "own.txt" }, Files("/Documents").Keys.OrderBy(name => name));
        }

        [Fact]
        public void TakenNameWithoutUniqueTag_FailsUnlessOverwrite()
        {
            Upload(Document("a.txt", 1));
            var error = Assert.Throws<ConnectorException>(() => Upload(Document("a.txt", 2)));
            // The message names the server-relative path of the taken file and the library title.
            Assert.Equal(Resources.UPLOAD_ERROR + string.Format(Resources.FILE_EXISTS_ERROR_MESSAGE, site + "/Documents/a.txt", "Documents"), error.Message);

            settings.Overwrite = true;
            // With Overwrite on, the 3-byte document replaces the 1-byte one.
            Upload(Document("a.txt", 3));
            Assert.Equal(3, Files("/Documents")["a.txt"].Length);
        }

        [Fact]
        public void Names_AreEncoded_AndBlockedFileTypesRefused()
        {
            Upload(Document("x.txt"), "a:b?c#d");
            // Each refused character becomes an underscore followed by its hex code: ':' gives
            // _3A, '?' gives _3F and '#' gives _23.
            Assert.Contains("a_3Ab_3Fc_23d.txt", Files("/Documents").Keys);

            var error = Assert.Throws<ConnectorException>(() => Upload(Document("data.json")));
            Assert.Equal(Resources.UPLOAD_ERROR + Resources.INVALID_FILE_EXTENSION_LOG_MESSAGE, error.Message);
            // The refused .json file is never written to the library.
            Assert.DoesNotContain("data.json", Files("/Documents").Keys);
        }

        [Fact]
        public void MissingLibrary_IsCreatedFromTheMappingLibrary_OrFails()
        {
            settings.DestinationLibraryTitle = "Archive";
            // Archive doesn't exist yet, so the upload creates it from the Documents library named
            // as the mapping library. The check below shows it comes out as a document library.
            settings.MappingLibraryTitle = "Documents";
            Upload(Document("a.txt"));
            Assert.Contains("a.txt", Files("/Archive").Keys);
            var archive = context.Web.Lists.GetByTitle("Archive");
            context.Load(archive);
            context.ExecuteQuery();
            Assert.Equal(BaseType.DocumentLibrary, archive.BaseType);

            settings.DestinationLibraryTitle = "Other";
            settings.MappingLibraryTitle = "Missing";
            // When the mapping library is missing as well, the upload fails.
            var error = Assert.Throws<ConnectorException>(() => Upload(Document("a.txt")));
            Assert.StartsWith(Resources.UPLOAD_ERROR, error.Message);
        }

        [Fact]
        public void WithoutCredentials_UploadsInOneRequestOrInChunks()
        {
            context.Credentials = null;
            // [SPOUNIQUENUMBER] counts the same way here: the first file gets 0 and the second
            // gets 1.
            settings.FileName = "Big [SPOUNIQUENUMBER]";
            Upload(Document("small.bin", 1000));
            // The size is 7 × 1024 × 1024 + 5 = 7,340,037 bytes, not a whole number of mebibytes.
            // If the upload is sent in pieces, a short last piece must arrive too for the stored
            // length to match.
            Upload(Document("large.bin", 7 * 1024 * 1024 + 5));

            var files = Files("/Documents");
            Assert.Equal(1000, files["Big 0.bin"].Length);
            Assert.Equal(7 * 1024 * 1024 + 5, files["Big 1.bin"].Length);
        }

        [Fact]
        public void IntoList_AddsItemsWithCountedTitles_FieldsAndAttachments()
        {
            settings.DestinationLibraryTitle = "Tasks";
            settings.FileName = "Report [UNIQUENUMBER]";
            // The title "Due Date" maps to the internal column Due_x0020_Date: the space, encoded
            // as %20, becomes _x0020_.
            settings.Fields.Add(new SharePointLibraryField { Key = "Due", Title = "Due Date", Value = "[Case] due" });
            Guid store = Guid.NewGuid(), termSet = Guid.NewGuid(), term = Guid.NewGuid();
            TaxonomySession.GetTaxonomySession(context).TermStores.GetById(store).GetTermSet(termSet).CreateTerm("C-7", 1033, term);
            // A taxonomy value is stored as "-1;#" followed by the label, "|" and the term's GUID.
            settings.Fields.Add(new SharePointLibraryField { Key = "Case", Title = "Case", Value = "[Case]", Type = "TaxonomyFieldType", TermStoreGuid = store, TermSetGuid = termSet });
            Upload(Document("r.txt"));
            var held = Document("r.txt");
            // The document stays open in another stream while it is uploaded.
            using (new FileStream(held, FileMode.Open, FileAccess.Read, FileShare.Read)) // as an editor holds it open
                Upload(held);

            foreach (var title in new[] { "Report 0", "Report 1" })
            {
                var item = Items("Tasks", title).Single();
                Assert.Equal("C-7 due", item.FieldValues["Due_x0020_Date"]);
                Assert.Equal("-1;#C-7|" + term, item.FieldValues["Case"]);
                context.Load(item.AttachmentFiles);
                context.ExecuteQuery();
                // The attachment is named after the item's title plus the document's extension.
                Assert.Equal(title + ".txt", item.AttachmentFiles.Single().FileName);
            }
        }

        [Fact]
        public void IntoList_FailedAttachmentOrTakenTitleWithoutUniqueTag_Fails()
        {
            // the item goes again when its attachment can't be sent or read
            settings.DestinationLibraryTitle = "Tasks";
            settings.FileName = "Dropped";
            var dropped = false;
            // Throws a WebException exactly once. It fires on the first request sent after the
            // log's last line starts with SANITISED_ATTACHMENT_NAME, which is the request carrying
            // the attachment.
            context.ExecutingWebRequest += (sender, e) =>
            {
                if (dropped || log.LastOrDefault()?.StartsWith(Resources.SANITISED_ATTACHMENT_NAME) != true) return;
                dropped = true;
                throw new WebException("The connection was closed.");
            };
            var error = Assert.Throws<ConnectorException>(() => Upload(Document("r.txt")));
            Assert.StartsWith(Resources.UPLOAD_ERROR, error.Message);
            // The failed attachment leaves no item titled Dropped behind, and no success is
            // logged.
            Assert.Empty(Items("Tasks", "Dropped"));
            Assert.DoesNotContain(Resources.UPLOAD_SUCCESSFUL_LOG_MESSAGE, log);

            settings.FileName = "Missing";
            // A document path that doesn't exist fails with the FileNotFoundException text, and no
            // item is left behind.
            error = Assert.Throws<ConnectorException>(() => Upload(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt")));
            Assert.StartsWith(Resources.UPLOAD_ERROR + "Could not find file", error.Message);
            Assert.Empty(Items("Tasks", "Missing"));

            settings.FileName = "Report";
            Upload(Document("r.txt"));
            // "Report" has no counting tag, so a second item with the same title is refused.
            error = Assert.Throws<ConnectorException>(() => Upload(Document("r.txt")));
            Assert.Equal(Resources.UPLOAD_ERROR + Resources.DUPLICATE_LIBRARY_ITEM, error.Message);
        }

        [Fact]
        public void UpdateFields_SetsPlainAndTaxonomyFields_AndChecksIn()
        {
            Guid store = Guid.NewGuid(), termSet = Guid.NewGuid(), norway = Guid.NewGuid();
            var terms = TaxonomySession.GetTaxonomySession(context).TermStores.GetById(store).GetTermSet(termSet);
            terms.CreateTerm("Europe", 1033, Guid.NewGuid()).CreateTerm("Norway", 1033, norway);
            using (var content = new MemoryStream(new byte[] { 1 }))
                File.SaveBinaryDirect(context, site + "/Documents/a.txt", content, false);
            var file = context.Web.GetFileByServerRelativeUrl(site + "/Documents/a.txt");
            // The file is checked out first, so the check-in done by UpdateFields has something to
            // check in.
            file.CheckOut();
            context.ExecuteQuery();

            settings.Fields.Add(new SharePointLibraryField { Key = "Number", Value = "[Case]-[UNIQUENUMBER]" });
            settings.Fields.Add(new SharePointLibraryField { Key = "FileLeafRef", Value = "renamed" });
            settings.Fields.Add(new SharePointLibraryField { Key = "Country", Title = "Country", Value = "norway", Type = "TaxonomyFieldType", TermStoreGuid = store, TermSetGuid = termSet });
            settings.Fields.Add(new SharePointLibraryField { Key = "Planet", Title = "Planet", Value = "Mars", Type = "TaxonomyFieldType", TermStoreGuid = store, TermSetGuid = termSet });
            // "3" is used for [UNIQUENUMBER], which turns "[Case]-[UNIQUENUMBER]" into "C-7-3".
            CommonFunctions.UpdateFields(context, file, settings, "3", log.Add, questions, null, out _);

            var fields = Files("/Documents")["a.txt"].ListItemAllFields.FieldValues;
            // "norway" finds Norway although that term sits under Europe and differs in case. Mars
            // matches no term and is stored as an empty string. The FileLeafRef field neither
            // renames a.txt nor shows up among the field values.
            Assert.Equal(new Dictionary<string, object> { { "Number", "C-7-3" }, { "Country", "-1;#norway|" + norway }, { "Planet", "" } }, fields);
            Assert.Contains(Resources.INVALID_VALUE_FOR_FIELD + "Mars:Planet", log);
            Assert.Equal(CheckOutType.None, file.CheckOutType);
        }

        [Fact]
        public void FailingFields_DeleteTheUploadedFile()
        {
            // A field with a null value makes the field update fail after the file has already
            // been uploaded, so the file is deleted again.
            settings.Fields.Add(new SharePointLibraryField { Key = "Broken", Value = null });
            var error = Assert.Throws<ConnectorException>(() => Upload(Document("a.txt")));

            Assert.StartsWith(Resources.UPLOAD_ERROR + Resources.FIELD_UPDATE_ERROR, error.Message);
            Assert.Contains(Resources.DOCUMENT_DELETED_LOG_MESSAGE, log);
            Assert.Empty(Files("/Documents"));
        }
    }
}
