using Braravik.Connector.SharePoint.Helpers;
using System;
using System.Globalization;
using System.Net;
using System.Windows.Forms;
using System.Xml.Linq;
using Braravik.Connector.SharePoint.SharePointApi;
using Braravik.Question.Models;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using File = Microsoft.SharePoint.Client.File;

namespace Braravik.Connector.SharePoint
{
    public static class CommonFunctions
    {
        public enum SharepointUploadStrategy
        {
            SharepointStandard,
            SharepointOnline
        }

        public static void Prepare360(ClientContext context, string userName, string password, string url)
        {
            // 1,800,000 ms is a 30-minute timeout for each request.
            context.RequestTimeout = 1800000;
            MsOnlineClaimsHelper claimsHelper = new MsOnlineClaimsHelper(userName, password, url);
            // The claims helper runs on every request this context sends.
            context.ExecutingWebRequest += claimsHelper.ClientContextExecutingWebRequest;
        }

        public static string GetUrlRoot(string url)
        {
            if (String.IsNullOrEmpty(url))
            {
                throw new ArgumentException(Properties.Resources.URL_EMPTY);
            }

            var uri = new UriBuilder(url);
            return uri.Scheme + "://" + uri.Host + ":" + uri.Port;
        }

        public static string GenerateUniqueFileName(ref string modifiedFileName, ref string counterString, string rawFileName,
            string sourceFileExtension, IEnumerable<File> files, char urlSeparator, List<ConnectorQuestion> questions,
            Dictionary<String, String> dvMetadataValues)
        {
            var counter = 0;

            // Need to replace here for any other tags that are not replaced at the point of
            // updating the filenames from the connector. This is to ensure that the tag value
            // does not end up in the filename in its raw form
            string tagReplacedName = ParseExpression(rawFileName, questions, dvMetadataValues);
            var newFileName = tagReplacedName;
            
            var attemptAgain = true;
            while (attemptAgain)
            {
                // Strip previously generated filename
                var fileUrlLastSlash = modifiedFileName.LastIndexOf(urlSeparator.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
                // Cuts back to the folder part, ending in the separator, so that each attempt
                // appends only one file name. For "/Docs/a_1.pdf" this leaves "/Docs/".
                modifiedFileName = modifiedFileName.Substring(0, fileUrlLastSlash + 1);

                counterString = (++counter).ToString(CultureInfo.InvariantCulture);
                // Each attempt rebuilds from the tag-replaced template, so the counter replaces
                // the tag rather than stacking on an earlier number. The first attempt is 1.
                // Without one of the two tags in rawFileName, every attempt yields the same name.
                newFileName = tagReplacedName.Replace("[SPOUNIQUENUMBER]", counterString);
                newFileName = newFileName.Replace("[UNIQUENUMBER]", counterString) + sourceFileExtension;

                // encode any special characters in the new file name
                newFileName = UriEncoder.EncodeSharepointFileName(newFileName);
                // '%' is turned into '_' here as well as on the server path in UploadDocument, so
                // the name checked below matches the form actually uploaded.
                newFileName = newFileName.Replace('%', '_');
                modifiedFileName = modifiedFileName + newFileName;
                
                // Checked only against the listing loaded before the call. Name comparison is
                // ordinal and case-sensitive.
                attemptAgain = FileExists(newFileName, files);
            }

            return newFileName;
        }

        public static bool FileExists(string newFileName, IEnumerable<File> files)
        {
            return files.Any(file => file.Name.Equals(newFileName));
        }

        public static bool FileExists(string newFileName, IEnumerable<XElement> files)
        {
            var fileExists = false;
            foreach (XElement file in files)
            {
                XElement fileNameElem = file.Element("FileName");
                // Elements without a FileName child are skipped. Comparison is ordinal and
                // case-sensitive.
                if (fileNameElem != null && fileNameElem.Value.Equals(newFileName))
                {
                    fileExists = true;
                    break;
                }
            }
            return fileExists;
        }

        public static void UpdateFields(ClientContext context, File uploadedFile, SharePointSettings settings,
                                        string uniqueNumberTagValue, Action<String> logMessage, List<ConnectorQuestion> questions,
                                        Dictionary<String, String> dvMetadataValues, out string warnings)
        {
            // Check whether the file is checked out to this user. If so we won't check it out.
            if (!IsFileCheckedOut(context, uploadedFile))
            {
                CheckOutFile(context, uploadedFile);
            }

            var metadata = uploadedFile.ListItemAllFields;
            warnings = null;
            // FileLeafRef is skipped because the file name was already fixed by the upload URL.
            foreach (var field in settings.Fields.Where(field => field.Key != "FileLeafRef"))
            {
                // The unique-number tags are replaced before ParseExpression, so the counter value
                // is used rather than a question or metadata value under the same tag name.
                var keyValue = field.Value.Replace("[SPOUNIQUENUMBER]", uniqueNumberTagValue);
                keyValue = keyValue.Replace("[UNIQUENUMBER]", uniqueNumberTagValue);
                keyValue = ParseExpression(keyValue, questions, dvMetadataValues);

                // taxonomy 2013
                if (field.Type != null && field.Type.Equals(SharePointConstants.TaxonomyFieldTypeString))
                {

                    var networkCredential = new NetworkCredential(settings.UserName, settings.Password);
                    ClientContext clientContext = new ClientContext(settings.RunTimeUrl) { Credentials = networkCredential };

                    var termGuid = GetTermGuid(keyValue, clientContext, settings.RunTimeUrl, networkCredential, field.TermStoreGuid, field.TermSetGuid);
                    if (termGuid == null)
                    {
                        // this term doesn't exist. Log warning and continue.
                        logMessage(string.Format(Properties.Resources.INVALID_VALUE_FOR_FIELD + keyValue + ":" + field.Title));
                        keyValue = "";
                    }
                    else
                    {
                        // "-1;#label|guid" is the text form the taxonomy field takes, with -1 in
                        // place of a lookup id.
                        keyValue = "-1;#" + keyValue + "|" + termGuid;
                    }
                }

                // Update from connector overwrite field settings - replace the variables
                metadata[field.Key] = ParseExpression(keyValue, questions, dvMetadataValues);
                metadata.Update();
            }

            // Don't bother for second checkout
            if (uploadedFile.CheckOutType != CheckOutType.None)
            {
                // execute query to check in the file.
                uploadedFile.CheckIn(string.Empty, CheckinType.MajorCheckIn);

                context.Load(uploadedFile);
                context.ExecuteQuery();
            }
        }

        private static bool IsFileCheckedOut(ClientContext context, File uploadedFile)
        {
            context.Load(uploadedFile);
            context.ExecuteQuery();

            return (uploadedFile.CheckOutType != CheckOutType.None);
        }

        private static void CheckOutFile(ClientContext context, File uploadedFile)
        {
            uploadedFile.CheckOut();
            context.Load(uploadedFile);
            context.ExecuteQuery();
        }

        private static Guid? GetTermGuid(string queryTermLabel, ClientRuntimeContext context, string url, NetworkCredential credential,
            Guid termStoreGuid, Guid termSetGuid)
        {
            TermSet termSet = TaxonomySession.GetTaxonomySession(context).TermStores.GetById(termStoreGuid).GetTermSet(termSetGuid);
            context.Load(termSet.Terms);
            context.ExecuteQuery();

            // Terms are searched lazily in order, and loading stops at the first non-null Guid.
            return termSet.Terms.Select(term => GetTermGuid(term, queryTermLabel, context)).FirstOrDefault(termGuid => termGuid != null);
        }

        private static Guid? GetTermGuid(Term term, string queryTermLabel, ClientRuntimeContext context)
        {
            // Only leaf terms are matched by name. A term with children is searched through, but
            // its own name never matches. Matching ignores case using the current culture.
            if (term.TermsCount == 0)
            {
                // leaf node, match names
                string name = term.Name;
                if (name.ToLower().Equals(queryTermLabel.ToLower()))
                {
                    return term.Id;
                }
                return null;
            }
            
            // else if the term has children, recursively go search through term's children
            context.Load(term.Terms);
            context.ExecuteQuery();
            foreach (Term childTerm in term.Terms)
            {
                var childTermGuid = GetTermGuid(childTerm, queryTermLabel, context);
                if (childTermGuid != null)
                    return childTermGuid;
            }

            // can't find the term in children
            return null;
        }

        public static File UploadFile(String documentName, ClientContext context, string modifiedFileName, SharePointSettings settings)
        {
            using (FileStream fileStream = new FileStream(documentName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                File.SaveBinaryDirect(context, modifiedFileName, fileStream, settings.Overwrite);
            }
            return context.Web.GetFileByServerRelativeUrl(modifiedFileName);
        }

        /// <summary>
        /// Upload a file using chunks instead of Direct that doesn't support 250mb+ file uploads
        /// </summary>
        /// <param name="documentName"></param>
        /// <param name="context"></param>
        /// <param name="modifiedFileName"></param>
        /// <param name="settings"></param>
        /// <param name="library"></param>
        /// <param name="chunkSizeMb">the size of each chunk to send in MB. Do not change, (3mb is the max allowed for SPO)</param>
        /// <returns></returns>
        public static File UploadFileChunked(String documentName, ClientContext context, string modifiedFileName,
            SharePointSettings settings, List library, int chunkSizeMb = 3)
        {
            using (FileStream fileStream = new FileStream(documentName, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite))
            {
                // 3 * 1024 * 1024 = 3,145,728 bytes. A file of exactly this size still takes the
                // single-request path.
                int blockSize = chunkSizeMb * 1024 * 1024; // Convert to MB
                long fileSize = new FileInfo(documentName).Length;

                // small files are sent at once, large files start as an empty file that is filled in chunks
                File uploadedFile = library.RootFolder.Files.Add(new FileCreationInformation
                {
                    ContentStream = fileSize > blockSize ? (Stream)new MemoryStream() : fileStream,
                    Overwrite = settings.Overwrite,
                    Url = modifiedFileName
                });

                //use regular upload technique for small files
                if (fileSize <= blockSize)
                {
                    // The file stream is read when this query executes, so it has to run inside
                    // the using block, before the stream is disposed.
                    context.Load(uploadedFile);
                    context.ExecuteQuery();
                    return uploadedFile;
                }

                //use large file upload approach
                byte[] buffer = new byte[blockSize];
                ClientResult<long> bytesUploaded = new ClientResult<long>();

                Guid uploadId = Guid.NewGuid();

                int bytesRead;
                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    using (MemoryStream ms = new MemoryStream(buffer, 0, bytesRead))
                    {
                        // The last chunk is found by the stream position reaching the size
                        // measured before the loop, so it goes through FinishUpload rather than
                        // ContinueUpload. For a 7 MB file with 3 MB chunks, StartUpload sends 3
                        // MB, ContinueUpload sends 3 MB at offset 3 MB, and FinishUpload sends the
                        // last 1 MB at offset 6 MB. For an exact multiple such as 6 MB, the second
                        // read already reaches the end, so only StartUpload and FinishUpload run.
                        if (fileStream.Position == fileSize)
                        {
                            uploadedFile = uploadedFile.FinishUpload(uploadId, bytesUploaded.Value, ms);
                            context.Load(uploadedFile);
                            context.ExecuteQuery();
                            return uploadedFile;
                        }

                        // A new ClientResult holds 0, so the first chunk always goes through
                        // StartUpload. After that, bytesUploaded carries the server's running
                        // offset, which becomes the next ContinueUpload or FinishUpload offset.
                        bytesUploaded =
                            bytesUploaded.Value == 0
                            ? uploadedFile.StartUpload(uploadId, ms)
                            : uploadedFile.ContinueUpload(uploadId, bytesUploaded.Value, ms);
                        context.ExecuteQuery();
                    }
                }
            }
            // Reached only if reads stop before the position matches the starting size. The server
            // session stays unfinished in that case.
            return null;
        }

        public static void UploadDocument(SharePointSettings settings,
            Action<String> logMessage,
            Action<String> logWarning,
            ClientContext context,
            string documentName,
            string filenameMetadataTagName,
            SharepointUploadStrategy uploadStrategy,
            string name,
            List<ConnectorQuestion> questions, Dictionary<String, String> dvMetadataValues = null)
        {
            try
            {
                var sdkAccessMethod = new SharepointSdkAccessMethod(context);

                var parsedLibrary = ParseExpression(settings.DestinationLibraryTitle, questions, dvMetadataValues);
                var parsedFolder = ParseExpression(settings.DestinationFolder, questions, dvMetadataValues);

                string currentFileName;
                var sourceFileName = System.IO.Path.GetFileNameWithoutExtension(documentName);
                if (!String.IsNullOrEmpty(settings.FileName))
                {
                    // Get the file naming format string.
                    currentFileName = settings.FileName;
                }
                else if (!String.IsNullOrEmpty(name))
                {
                    currentFileName = name;
                }
                else
                {
                    currentFileName = sourceFileName;
                }

                logMessage(string.Format(Properties.Resources.CONTACTING_SERVER_LOG_MESSAGE + settings.RunTimeUrl));
                List library;
                try
                {
                    library = sdkAccessMethod.GetLibraryList(parsedLibrary);
                    context.Load(library);
                    context.Load(library.RootFolder);                    
                    context.ExecuteQuery();
                }
                catch (ServerException)
                {
                    // Library doesn't exist. Create it if it's allowed from the security settings.
                    library = CreateLibrary(parsedLibrary, context, settings.MappingLibraryTitle);
                    context.Load(library);
                    context.Load(library.RootFolder);
                    context.ExecuteQuery();
                }

                var serverFolder = library.RootFolder.ServerRelativeUrl + "/";
                if (!string.IsNullOrEmpty(parsedFolder))
                {
                    serverFolder = serverFolder + parsedFolder + "/";
                }

                // A non-empty FileLeafRef field overrides the name chosen above. The overall
                // precedence is FileLeafRef, then settings.FileName, then name, then the source
                // file name.
                var fileNameFields = (from field in settings.Fields
                                      where field.Key.Equals("FileLeafRef")
                                      && !string.IsNullOrEmpty(field.Value)
                                      select field).ToList();

                if (fileNameFields.Any())
                {
                    //Apply naming convention to filename
                    currentFileName = fileNameFields.First().Value;
                }

                var parsedFileName = ParseExpression(currentFileName, questions, dvMetadataValues);
                // The first attempt uses 0 for the unique-number tags. Retries in
                // GenerateUniqueFileName start from 1, and list items in UploadListItem start from
                // 0.
                var parsedName = parsedFileName.Replace("[UNIQUENUMBER]", "0");
                parsedName = parsedName.Replace("[SPOUNIQUENUMBER]", "0");
                var sourceFileExtension = System.IO.Path.GetExtension(documentName);
                logMessage(Properties.Resources.REPLACING_ILLEGAL_CHARACTERS_NAME_LOG_MESSAGE);

                // encode any special characters in the new file name before the tags
                var encodedTagReplacedName = UriEncoder.EncodeSharepointFileName(parsedName);
                // NB has to use the parsedFileName as to handle incrementing number in file via SPOUNIQUENUMBER, to prevent it 
                // becoming always 0, for subsequent file upload of the same file, and instead never exceed the count limit
                var encodedFileNameWithUniqueTag = UriEncoder.EncodeSharepointFileName(parsedFileName);
                // From here on, serverFolder holds the full file path, not just the folder.
                serverFolder = serverFolder + encodedTagReplacedName + sourceFileExtension;

                // Replace the double slash just before file name
                serverFolder = serverFolder.Replace("//","/");
                
                // get folder path without file name
                var sharepointFolderPath = serverFolder.Substring(0, serverFolder.LastIndexOf('/'.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal));
                var filesInTargetFolder = context.Web.GetFolderByServerRelativeUrl(sharepointFolderPath).Files;
                context.Load(filesInTargetFolder);
                var folderCreated = false;

                try
                {
                    // A ServerException here is taken to mean the folder is missing. The folder
                    // path is then created and the listing is queried again.
                    context.ExecuteQuery();
                }
                catch (ServerException)
                {
                    // The folder does not exist. Create the path.
                    folderCreated = true;
                    CreatePath(sharepointFolderPath, context, library, logMessage);
                }

                // Refresh the file list since folder creation may have occurred after the query, ignore overwrite.
                if (folderCreated)
                {
                    filesInTargetFolder = context.Web.GetFolderByServerRelativeUrl(sharepointFolderPath).Files;
                    context.Load(filesInTargetFolder);
                    context.ExecuteQuery();
                }
                        

                var parsedUniqueNumberTag = "";
                if (SharePointConstants.InvalidSharepointFileExtensions.Any(serverFolder.EndsWith))
                {
                    throw new InvalidDataException(Properties.Resources.INVALID_FILE_EXTENSION_LOG_MESSAGE);
                }
                // Tests the unparsed template, so a tag that ParseExpression had replaced still
                // counts.
                var uniqueTagExists = currentFileName.Contains("[UNIQUENUMBER]");
                uniqueTagExists |= currentFileName.Contains("[SPOUNIQUENUMBER]");
                logMessage(Properties.Resources.CHECKING_FILE_EXISTS_LOG_MESSAGE);
                
                // Encode special characters The document may not have been named correctly.
                serverFolder = serverFolder.Replace('%', '_');

                // If a library item, Store 'afterTagReplacedFileName' in library item's 'title' field.
                // This is so that it's easy to view and find uploaded files (required as file path
                // can be quite relative)
                string destinationFileName = serverFolder.Substring(serverFolder.LastIndexOf('/') + 1);
                // Generic lists get a new item with the document as an attachment, not a file in a
                // folder.
                if (library.BaseType == BaseType.GenericList)
                {
					UploadListItem(context, library, encodedTagReplacedName, uniqueTagExists, out destinationFileName,
						encodedFileNameWithUniqueTag, parsedName, settings, logMessage, serverFolder, sourceFileExtension, documentName, questions, dvMetadataValues);
				}
                else // document library
                {
                    // Only if overwrite is false does File exists matter
                    bool fileExists = filesInTargetFolder.Any(file => file.Name.Equals(destinationFileName));

                    //if document exists and overwrite disabled (in settings)
                    if (!settings.Overwrite & fileExists)
                    {
                        // Check to see if a unique number tag exists
                        if (uniqueTagExists)
                        {
                            // Generate a unique file name by increasing a counter value in a new variable
                            destinationFileName = GenerateUniqueFileName(ref serverFolder, ref parsedUniqueNumberTag, currentFileName, sourceFileExtension, filesInTargetFolder, '/', questions, dvMetadataValues);

                            // Update the full file path
                            serverFolder = sharepointFolderPath + "/" + destinationFileName;
                        }
                        else
                        {
                            throw new ConnectorException(string.Format(Properties.Resources.FILE_EXISTS_ERROR_MESSAGE, serverFolder, settings.DestinationLibraryTitle));
                        }
                    }

                    serverFolder = ReplaceDoubleSlashUrl(serverFolder);

                    logMessage(string.Format(Properties.Resources.DESTINATION_FILE_NAME_LOG_MESSAGE + destinationFileName));
                    logMessage(string.Format(Properties.Resources.DESTINATION_SERVER_URL_LOG_MESSAGE + serverFolder));

                    // Encode special characters The document may not have been named correctly.
                    serverFolder = serverFolder.Replace('%', '_');

                    logMessage(string.Format(Properties.Resources.UPLOADING_DOCUMENT_LOG_MESSAGE + serverFolder));
                    // Upload document, set parameter to true - file will need to be checked in
                    File addedFile = context.Credentials == null
                        ? UploadFileChunked(documentName, context, serverFolder, settings, library) // to support 250mb+ uploads
                        : UploadFile(documentName, context, serverFolder, settings);

                    context.ExecuteQuery();
                    logMessage(Properties.Resources.DOCUMENT_UPLOAD_SUCCESSFUL_LOG_MESSAGE);

                    if (settings.Fields.Any())
                    {
                        logMessage(Properties.Resources.SETTING_FIELDS_LOG_MESSAGE);
                        try
                        {
                            string warnings;
                            UpdateFields(context, addedFile, settings, parsedUniqueNumberTag, logMessage, questions, dvMetadataValues, out warnings);
                            if (warnings != null) logWarning(warnings);
                        }
                        catch (Exception ex)
                        {
                            // The uploaded file is removed so that no document stays behind with
                            // partly set fields, and the error is then rethrown.
                            addedFile.DeleteObject();
                            context.ExecuteQuery();
                            logMessage(Properties.Resources.DOCUMENT_DELETED_LOG_MESSAGE);
                            throw new Exception(string.Format(Properties.Resources.FIELD_UPDATE_ERROR + ex.Message +
                                                (ex.InnerException == null
                                                     ? ""
                                                     : ". " + ex.InnerException.Message)));
                        }
                    }

                    if (settings.Fields.Any())
                    {
                        logMessage(Properties.Resources.SETTING_FIELDS_LOG_MESSAGE_COMPLETE);
                    }

                    logMessage(Properties.Resources.UPLOAD_SUCCESSFUL_LOG_MESSAGE);

                    TryCheckIn(context, addedFile);
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a ConnectorException from inside, is rewrapped with the
                // UPLOAD_ERROR prefix. Only the message is carried over.
                throw new ConnectorException(String.Format(Properties.Resources.UPLOAD_ERROR + ex.Message));
            }
        }

        private static void TryCheckIn(ClientRuntimeContext context, File uploadedFile)
        {
            try
            {
                // to check in overwritten document(s)
                uploadedFile.CheckIn(Properties.Resources.CHECK_IN, CheckinType.MajorCheckIn);
                // UpdateFields has usually checked the file in already, so the ServerException
                // from checking in again is expected and swallowed.
                context.ExecuteQuery();
            }
            catch (ServerException)
            {
                // We are not clever enough to tell whether we actually need to check in the file or not - I don't see any other way to do this right now....
            }
        }

        private static void UploadListItem(ClientRuntimeContext context, List library, string encodedTagReplacedName, bool uniqueTagExists,
			out string parsedFileName, string encodedFileNameWithUniqueTag, string tagReplacedName, SharePointSettings settings,
			Action<string> logMessage, string fullServerFilePath, string sourceFileExtension, string documentName, List<ConnectorQuestion> questions, Dictionary<String, String> dvMetadataValues)
		{
            // To avoid duplicate in list, check for space in title (based on thread https://sharepoint.stackexchange.com/questions/51043/how-to-set-title-on-list-item-upload
            var titleExists = ItemExists(context, library, encodedTagReplacedName);

            //First check for item does not exist even if unique tag name,
            //which might happen if user selects unique tag but does not overwrite the file name in the fields.
            if (titleExists && uniqueTagExists)
            {
                int counter = 0;
                parsedFileName = encodedFileNameWithUniqueTag;
                while (titleExists)
                {
                    // The counter starts at 0 and rises until no item has that Title. There is no
                    // upper limit.
                    parsedFileName = encodedFileNameWithUniqueTag.Replace("[UNIQUENUMBER]", counter.ToString(CultureInfo.InvariantCulture));
                    parsedFileName = parsedFileName.Replace("[SPOUNIQUENUMBER]", counter++.ToString(CultureInfo.InvariantCulture));
                    titleExists = ItemExists(context, library, parsedFileName);
                }
            }
            else if (titleExists && !uniqueTagExists)
            {
                // ERROR, cannot continue
                throw new ConnectorException(Properties.Resources.DUPLICATE_LIBRARY_ITEM);
            }
            else
            {
                // With no Title clash, the tag-replaced name, with tags set to 0, becomes the
                // Title.
                parsedFileName = tagReplacedName;
            }
   
            ListItemCreationInformation itemCreateInfo = new ListItemCreationInformation();           

            var addedItem =  library.AddItem(itemCreateInfo);
            addedItem["Title"] = parsedFileName;

            if (settings.Fields.Any())
            {
                logMessage(Properties.Resources.SETTING_FIELDS_LOG_MESSAGE);
                try
                {
                    foreach (SharePointLibraryField field in settings.Fields)
                    {
                        // Title was set above from parsedFileName and is not overwritten by the
                        // field settings.
                        if (field.Title.Equals("Title")) continue;

                        var fieldName = UriEncoder.Encode(field.Title);
                        fieldName = UriEncoder.EncodeSharepointColumnName(fieldName);

                        // taxonomy 2013
                        string fieldValue = ParseExpression(field.Value, questions, dvMetadataValues);
                        if (field.Type != null && field.Type.Equals(SharePointConstants.TaxonomyFieldTypeString))
                        {
                            var networkCredential = new NetworkCredential(settings.UserName, settings.Password);
                            var termGuid = GetTermGuid(fieldValue, context, settings.RunTimeUrl, networkCredential, field.TermStoreGuid,
                                field.TermSetGuid);
                            if (termGuid == null)
                            {
                                // this term doesn't exist. Log warning and continue.
                                logMessage(string.Format(Properties.Resources.INVALID_VALUE_FOR_FIELD, fieldValue, field.Title));
                                fieldValue = "";
                            }
                            else
                            {
                                fieldValue = "-1;#" + fieldValue + "|" + termGuid;
                            }
                        }

                        addedItem[fieldName] = ParseExpression(fieldValue, questions, dvMetadataValues);
                        
                    }
                }
                catch (Exception ex)
                {
                    throw new ConnectorException(Properties.Resources.UNABLE_TO_SET_LIBRARY_FIELDS + ex.Message);
                }

                logMessage(Properties.Resources.SETTING_FIELDS_LOG_MESSAGE_COMPLETE);
            }

            logMessage(string.Format(Properties.Resources.UPLOADING_DOCUMENT_LOG_MESSAGE,
				(fullServerFilePath.Substring(0, fullServerFilePath.LastIndexOf('/') + 1) + parsedFileName)));

            // The item has to exist on the server before an attachment can be added to it.
            addedItem.Update();
            context.ExecuteQuery();

            // Add document / file to new item
            try
			{
				AddAttachment(parsedFileName, sourceFileExtension, logMessage, documentName, addedItem, context);
			}
			catch (Exception)
			{
				// A failed attachment removes the item just created, so no item is left without
				// its document.
				addedItem.DeleteObject();
				context.ExecuteQuery();

				// The user might have cancelled the attach, clicked cancel or maybe other errors?
				// Exit.
				throw;
			}
        }

        private static string ParseExpression(string target, List<ConnectorQuestion> questions, Dictionary<String, String> dvMetadataValues)
        {
            // Matches are found in the trimmed text, but replacement works on the untrimmed
            // target. Metadata values win over question defaults, and tags found in neither stay
            // as written. For example, "R-[Client]-[UNIQUENUMBER]" with metadata Client=North
            // gives "R-North-[UNIQUENUMBER]". questions must not be null when a tag is absent from
            // the metadata.
            MatchCollection matches = Regex.Matches(target.Trim(), @"\[[^]]*\]");

            foreach (Match match in matches)
            {
                var matchTag = Regex.Match(match.Value, @"\[([^]]*)\]");
                string matchValue = matchTag.Groups[1].ToString();

                if (dvMetadataValues != null && dvMetadataValues.ContainsKey(matchValue))
                {
                    target = target.Replace(match.Value, dvMetadataValues[matchValue]);
                }
                else
                {
                    var question = questions.Find(x => x.TagName == matchValue);
                    if (question != null)
                    {
                        target = target.Replace(match.Value, question.DefaultValue);
                    }
                }
            }

            return target;
        }

        private static void AddAttachment(string parsedFileName, string sourceFileExtension, Action<string> logMessage, string documentName,
            ListItem addedItem, ClientRuntimeContext context)
        {
			// Ensure that the attachment name (file name) is compliant with sharepoint file access standards
			var attachmentFilename = UriEncoder.EncodeSharepointAttachmentName(parsedFileName) + sourceFileExtension;
			logMessage(string.Format(Properties.Resources.SANITISED_ATTACHMENT_NAME + attachmentFilename));

			// construct the new attachment using the encoded file name and the files true file extension
			var newAttachment = new AttachmentCreationInformation
            {
                ContentStream = new FileStream(documentName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite),
                FileName = attachmentFilename
            };

            addedItem.AttachmentFiles.Add(newAttachment);

            // Add timeouts for execute query
            // If the internet speed is slow, the execute query fails although attachment is added.
            // To avoid this, execute query in separate task and wait till time out.
            // Taken from stack overflow
            var executeQueryAction = new Action(context.ExecuteQuery);
            // The query runs on a thread-pool task so this thread can keep pumping UI messages
            // while it waits.
            var queryExecutionTask = Task.Factory.StartNew(executeQueryAction);

            AutoResetEvent queryExecutionCompleteEvent = new AutoResetEvent(false);

            queryExecutionTask.ContinueWith(task =>
            {
                if (!task.IsFaulted) logMessage(Properties.Resources.UPLOAD_SUCCESSFUL_LOG_MESSAGE);
                queryExecutionCompleteEvent.Set();
            });

            // Time out of 15 seconds - should ideally be dependent on machine specification and file size
            if (!WaitForTaskResponsively(queryExecutionTask, 15000))
            {
                throw new TimeoutException(Properties.Resources.TIMEOUT);
            }
        }

        /// <summary>
        /// Polls in 1 ms waits with 1 ms sleeps and calls Application.DoEvents between them, so UI
        /// events, including re-entrant ones, are handled during the wait. It returns false once
        /// the elapsed time reaches the timeout.
        /// </summary>
        public static bool WaitForTaskResponsively(Task queryExecutionTask, decimal millisecondsTimeout)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            while (stopwatch.ElapsedMilliseconds < millisecondsTimeout)
            {
                // Keep Application UI responsive
                if (queryExecutionTask.Wait(1))
                {
                    stopwatch.Stop();
                    break;
                }
                System.Threading.Thread.Sleep(1);
                Application.DoEvents();
            }

            // stops the timer in the event that a successful task was achieved. also ensures 
            // accurate reporting of the duration of the request
            if (stopwatch.IsRunning) { stopwatch.Stop(); }

            // we only check for a timeout if the task was not successfully completed
            if (stopwatch.ElapsedMilliseconds >= millisecondsTimeout)
            {
                return false;
            }
            return true;
        }

        private static bool ItemExists(ClientRuntimeContext context, List library, string itemTitle)
		{
			CamlQuery camlQuery = new CamlQuery();
			// SecurityElement.Escape keeps characters such as & and < in the title from breaking
			// the CAML XML.
			camlQuery.ViewXml = "<View><Query><Where><Eq><FieldRef Name='Title' /><Value Type='Text'>"
				+ System.Security.SecurityElement.Escape(itemTitle) + "</Value></Eq></Where></Query></View>";

			ListItemCollection camlLibraryItemsWithSameTitle = library.GetItems(camlQuery);
            context.Load(camlLibraryItemsWithSameTitle);
            context.ExecuteQuery();

            try
            {
                // local collection has eager loading
                camlLibraryItemsWithSameTitle.First();
            }
            catch (Exception)
            {
                return false;
            }

            return true;    
        }

        private static List CreateLibrary(string parsedLibrary, ClientContext context, string mappingLibraryName)
        {
            var sdkAccessMethod = new SharepointSdkAccessMethod(context);
            List existingLibrary = sdkAccessMethod.GetLibraryList(mappingLibraryName);
            context.Load(existingLibrary);
            context.ExecuteQuery();

            // The new library copies the base template of the mapping library, so both have the
            // same list type.
            var listCreationInfo = new ListCreationInformation
            {
                Description = "Created by Braravik",
                DocumentTemplateType = existingLibrary.BaseTemplate,
                Title = parsedLibrary,
                TemplateType = existingLibrary.BaseTemplate,
            };

            List newList = context.Web.Lists.Add(listCreationInfo);
            context.Load(newList);
            context.ExecuteQuery();

            // Fetched again by title instead of returning newList.
            return sdkAccessMethod.GetLibraryList(parsedLibrary);
        }
		
		/// <summary>
		/// Given a folder server url, creates the nested folder if it doesn't exist in Sharepoint yet.
		/// Assumes that the very first item (root folder) already exists in Sharepoint.
		/// </summary>
		/// <param name="serverFolder">ProjectLibrary/Folder1/Folder2... or /ProjectLibrary/Folder1/Folder2...</param>
		/// <param name="context"></param>
		/// <param name="library"></param>
		private static void CreatePath(string serverFolder, ClientContext context, List library, Action<string> logMessage)
		{
			var libraryRelativeUrl = library.RootFolder.ServerRelativeUrl;

			// cannot create root folder
			if (serverFolder == libraryRelativeUrl) throw new Exception(Properties.Resources.Unknownerror);
			
			// check each subfolder exists, create otherwise (examples below don't show '/' in the beginning just for comments' sake)
			// 1. ProjectLibrary/UAT
			// 2. ProjectLibrary/UAT/CDD Sandbox
			// 3. ProjectLibrary/UAT/CDD Sandbox/Subfolder		
			var fullfolderSegments = serverFolder.Substring(libraryRelativeUrl.Length + 1).Split('/');
			
			var fullFolderPath = libraryRelativeUrl;
			foreach(var folderSegment in fullfolderSegments)
			{
				fullFolderPath = fullFolderPath + "/" + folderSegment;
				logMessage(string.Format(Properties.Resources.CREATING_FOLDER + fullFolderPath));
				CreatePathAux(fullFolderPath, context, library);
				logMessage(Properties.Resources.FOLDER_CREATED);}
		}

		private static void CreatePathAux(string folderPath, ClientContext context, List library)
		{			
			var existingSubfolder = library.RootFolder.Folders.Add(folderPath);
			context.Load(existingSubfolder);
			context.ExecuteQuery();
		}

		/// <summary>
		/// Sharepoint does not handle double slash in url sometimes when using code
		/// </summary>
		/// <param name="destinationUrl"></param>
		/// <returns></returns>
		public static string ReplaceDoubleSlash(string destinationUrl)
        {
            // Each pair is collapsed in a single pass, so "///" becomes "//". The slashes after a
            // scheme are collapsed too, which is why URLs go through ReplaceDoubleSlashUrl.
            return destinationUrl.Replace("//", "/").Replace(@"\\", @"\");
        }

		/// <summary>
		/// Finds http:// or https:// in the url and replaces slash only if that's not found
		/// </summary>
		/// <param name="destinationUrl"></param>
		/// <returns></returns>
		public static string ReplaceDoubleSlashUrl(string destinationUrl)
		{
			var httpOrHttps = "";
			if (destinationUrl.StartsWith("http://")) httpOrHttps = "http://";
			else if (destinationUrl.StartsWith("https://")) httpOrHttps = "https://";

			var httpOrHttpsIndex = destinationUrl.IndexOf(httpOrHttps, StringComparison.Ordinal);
			var destinationUrlWithoutHttps = destinationUrl;
			if (httpOrHttpsIndex != -1) destinationUrlWithoutHttps = destinationUrl.Substring(httpOrHttps.Length);

			var destinationUrlDoubleSlashFix = destinationUrlWithoutHttps.Replace("//", "/");
			if (httpOrHttpsIndex != -1) destinationUrlDoubleSlashFix = httpOrHttps + destinationUrlDoubleSlashFix;

			return destinationUrlDoubleSlashFix.Replace(@"\\", @"\");
		}

		public static void ValidateNullArgument(Object argumentValue, string argumentName)
        {
            if (argumentValue == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        public static string GetRecursiveInternalExceptionMessage(Exception exception)
        {
            // Dots are trimmed at both ends before joining. For example, "Outer." with an inner
            // "Inner." gives "Outer. Inner".
            var message = exception.Message.Trim('.');

            if (exception.InnerException != null)
            {
                message += ". " + GetRecursiveInternalExceptionMessage(exception.InnerException);
            }

            return message;
        }
    }
}
