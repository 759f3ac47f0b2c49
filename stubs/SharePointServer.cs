// Stand-in for the SharePoint server, held in memory: sites by URL, their lists and libraries, folders, files, list
// items and upload sessions, and the term sets of the term stores. Only the client library stand-in uses it.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.SharePoint.Client
{
    internal class SiteData
    {
        // every ClientContext for one URL reaches the same site; this also locks the work of all sites
        internal static readonly Dictionary<string, SiteData> Sites = new Dictionary<string, SiteData>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, TermData> TermSets = new Dictionary<string, TermData>();

        internal readonly string Path;
        internal readonly Dictionary<string, ListData> Lists = new Dictionary<string, ListData>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, FolderData> Folders = new Dictionary<string, FolderData>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Guid, MemoryStream> uploads = new Dictionary<Guid, MemoryStream>();

        private SiteData(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Any URL yields a site, created with no lists on first use, whereas a real SharePoint
        /// server answers a URL that names no site with an error.
        /// </summary>
        internal static SiteData Get(string url)
        {
            url = url.TrimEnd('/');
            lock (Sites)
            {
                if (!Sites.TryGetValue(url, out var site))
                    Sites[url] = site = new SiteData(new Uri(url).AbsolutePath.TrimEnd('/'));
                return site;
            }
        }

        // term stores and term sets exist from their first reference by id
        internal static TermData TermSet(Guid termStoreId, Guid termSetId)
        {
            lock (Sites)
            {
                var key = termStoreId + "/" + termSetId;
                if (!TermSets.TryGetValue(key, out var termSet))
                    TermSets[key] = termSet = new TermData { Id = termSetId };
                return termSet;
            }
        }

        internal static string Combine(string folderPath, string url)
        {
            return url.StartsWith("/") ? url : folderPath + "/" + url;
        }

        internal static byte[] ReadAll(Stream stream)
        {
            var content = new MemoryStream();
            stream.CopyTo(content);
            return content.ToArray();
        }

        internal ListData List(string title)
        {
            return Lists.TryGetValue(title, out var list) ? list
                : throw new ServerException("List '" + title + "' does not exist at site with URL '" + Path + "'.");
        }

        /// <summary>
        /// Every template other than a document library gets BaseType.GenericList here, while real
        /// SharePoint gives some templates, such as surveys and issue lists, their own base types.
        /// </summary>
        internal void AddList(string title, int templateType)
        {
            if (Lists.ContainsKey(title))
                throw new ServerException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.");
            Lists[title] = new ListData
            {
                BaseTemplate = templateType,
                BaseType = templateType == (int)ListTemplateType.DocumentLibrary ? BaseType.DocumentLibrary : BaseType.GenericList,
                Root = Folders[Path + "/" + title] = new FolderData { Path = Path + "/" + title }
            };
        }

        internal FolderData Folder(string path)
        {
            return Folders.TryGetValue(path.TrimEnd('/'), out var folder) ? folder
                : throw new ServerException("File Not Found: " + path);
        }

        internal void AddFolder(string path)
        {
            path = path.TrimEnd('/');
            Parent(path, out _);
            if (!Folders.ContainsKey(path))
                Folders[path] = new FolderData { Path = path };
        }

        private FolderData Parent(string path, out string name)
        {
            name = path.Substring(path.LastIndexOf('/') + 1);
            return Folder(path.Substring(0, path.LastIndexOf('/')));
        }

        internal FileData File(string path)
        {
            return Parent(path, out var name).Files.TryGetValue(name, out var file) ? file
                : throw new ServerException("File Not Found: " + path);
        }

        internal void Write(string path, byte[] content, bool overwrite)
        {
            var folder = Parent(path, out var name);
            if (folder.Files.TryGetValue(name, out var file) && !overwrite)
                throw new ServerException("A file with the name " + path + " already exists.");
            if (file == null)
                folder.Files[name] = file = new FileData { Folder = folder, Name = name };
            file.Content = content;
        }

        internal void StartUpload(Guid uploadId)
        {
            uploads[uploadId] = new MemoryStream();
        }

        internal MemoryStream Upload(Guid uploadId, long fileOffset, byte[] chunk, bool finish)
        {
            if (!uploads.TryGetValue(uploadId, out var upload) || upload.Length != fileOffset)
                throw new ServerException("The upload " + uploadId + " does not continue at " + fileOffset + ".");
            upload.Write(chunk, 0, chunk.Length);
            if (finish)
                uploads.Remove(uploadId);
            return upload;
        }
    }

    internal class ListData
    {
        internal BaseType BaseType;
        internal int BaseTemplate;
        internal FolderData Root;
        internal readonly List<ItemData> Items = new List<ItemData>();
    }

    internal class FolderData
    {
        internal string Path;
        internal readonly Dictionary<string, FileData> Files = new Dictionary<string, FileData>(StringComparer.OrdinalIgnoreCase);
    }

    internal class FileData
    {
        internal FolderData Folder;
        internal string Name;
        internal byte[] Content;
        internal bool CheckedOut;
        internal readonly ItemData Item = new ItemData();

        internal void CheckOut(bool checkOut)
        {
            if (CheckedOut == checkOut)
                throw new ServerException("The file " + Folder.Path + "/" + Name + (checkOut ? " is checked out." : " is not checked out."));
            CheckedOut = checkOut;
        }
    }

    internal class ItemData
    {
        internal List<ItemData> Owner;
        internal readonly Dictionary<string, object> Fields = new Dictionary<string, object>();
        internal readonly Dictionary<string, byte[]> Attachments = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    }

    internal class TermData
    {
        internal string Name;
        internal Guid Id;
        internal readonly List<TermData> Terms = new List<TermData>();
    }
}
