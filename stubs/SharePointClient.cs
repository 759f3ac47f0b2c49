// Stand-in for the SharePoint client library (Microsoft.SharePoint.Client), which NuGet does not serve here: only the
// members that the connector, its example and its tests call, working on the in-memory server of SharePointServer.cs.
// Calls queue their work; ExecuteQuery carries it out, and what SharePoint refuses surfaces there as a ServerException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum BaseType { GenericList = 0, DocumentLibrary = 1 }

    public enum ListTemplateType { GenericList = 100, DocumentLibrary = 101 }

    /// <summary>
    /// Offline (1) is missing here, while the real CheckOutType has Online, Offline and None.
    /// </summary>
    public enum CheckOutType { Online = 0, None = 2 }

    /// <summary>
    /// Only MajorCheckIn exists here, while the real CheckinType also has MinorCheckIn (0) and
    /// OverwriteCheckIn (2).
    /// </summary>
    public enum CheckinType { MajorCheckIn = 1 }

    public class ServerException : Exception
    {
        public ServerException(string message) : base(message)
        {
        }
    }

    public class ClientRuntimeContext
    {
        private readonly List<Action> pending = new List<Action>();
        internal readonly SiteData Site;

        public ClientRuntimeContext(string webFullUrl)
        {
            Url = webFullUrl;
            Site = SiteData.Get(webFullUrl);
        }

        public string Url { get; }
        public ICredentials Credentials { get; set; }
        /// <summary>
        /// Stored but never applied to a request in this stub, unlike the real context, which uses
        /// it as the request timeout.
        /// </summary>
        public int RequestTimeout { get; set; }
        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        internal void Enqueue(Action work)
        {
            lock (pending)
                pending.Add(work);
        }

        /// <summary>
        /// Takes no retrieval expressions, unlike the real generic Load&lt;T&gt;, and only checks
        /// at ExecuteQuery that the object exists.
        /// </summary>
        public void Load(ClientObject clientObject)
        {
            Enqueue(() => clientObject.Find());
        }

        /// <summary>
        /// Raises ExecutingWebRequest with the request that would carry the queued work (it is not sent), then does the work
        /// </summary>
        public void ExecuteQuery()
        {
            var request = (HttpWebRequest)WebRequest.Create(Url.TrimEnd('/') + "/_vti_bin/client.svc/ProcessQuery");
            request.Credentials = Credentials;
            ExecutingWebRequest?.Invoke(this, new WebRequestEventArgs(new WebRequestExecutor(request)));

            Action[] work;
            lock (pending)
            {
                work = pending.ToArray();
                pending.Clear();
            }
            lock (SiteData.Sites)
                foreach (var action in work)
                    action();
        }
    }

    public class ClientContext : ClientRuntimeContext
    {
        public ClientContext(string webFullUrl) : base(webFullUrl)
        {
        }

        public Web Web => new Web(this);
    }

    public class WebRequestEventArgs : EventArgs
    {
        internal WebRequestEventArgs(WebRequestExecutor executor)
        {
            WebRequestExecutor = executor;
        }

        public WebRequestExecutor WebRequestExecutor { get; }
    }

    public class WebRequestExecutor
    {
        internal WebRequestExecutor(HttpWebRequest request)
        {
            WebRequest = request;
        }

        public HttpWebRequest WebRequest { get; }
    }

    /// <summary>
    /// A client-side view of a server object; loading it fails when the object does not exist
    /// </summary>
    public abstract class ClientObject
    {
        internal readonly ClientRuntimeContext Context;
        internal readonly Func<object> Find;

        internal ClientObject(ClientRuntimeContext context, Func<object> find)
        {
            Context = context;
            Find = find;
        }
    }

    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T>
    {
        private readonly Func<IEnumerable<T>> items;

        internal ClientObjectCollection(ClientRuntimeContext context, Func<IEnumerable<T>> items) : base(context, () => items().ToList())
        {
            this.items = items;
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (SiteData.Sites)
                return items().ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ClientResult<T>
    {
        public T Value { get; internal set; }
    }

    public class Web
    {
        private readonly ClientRuntimeContext context;

        internal Web(ClientRuntimeContext context)
        {
            this.context = context;
        }

        public ListCollection Lists => new ListCollection(context);

        public File GetFileByServerRelativeUrl(string serverRelativeUrl) => new File(context, () => context.Site.File(serverRelativeUrl));

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl) => new Folder(context, () => context.Site.Folder(serverRelativeUrl));
    }

    public class ListCreationInformation
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public int TemplateType { get; set; }
        public int DocumentTemplateType { get; set; }
    }

    public class ListCollection
    {
        private readonly ClientRuntimeContext context;

        internal ListCollection(ClientRuntimeContext context)
        {
            this.context = context;
        }

        public List GetByTitle(string title) => new List(context, () => context.Site.List(title));

        public List Add(ListCreationInformation parameters)
        {
            var title = parameters.Title;
            var templateType = parameters.TemplateType;
            // Description and DocumentTemplateType are ignored here, whereas the real server
            // applies them.
            context.Enqueue(() => context.Site.AddList(title, templateType));
            return GetByTitle(title);
        }
    }

    /// <summary>
    /// Empty here, while the real class carries FolderUrl, LeafName and UnderlyingObjectType, so
    /// AddItem always adds a plain item.
    /// </summary>
    public class ListItemCreationInformation
    {
    }

    public class CamlQuery
    {
        public string ViewXml { get; set; }
    }

    public class List : ClientObject
    {
        private readonly Func<ListData> data;

        internal List(ClientRuntimeContext context, Func<ListData> data) : base(context, data)
        {
            this.data = data;
        }

        public BaseType BaseType => data().BaseType;
        public int BaseTemplate => data().BaseTemplate;
        public Folder RootFolder => new Folder(Context, () => data().Root);

        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            var item = new ItemData();
            Context.Enqueue(() => (item.Owner = data().Items).Add(item));
            return new ListItem(Context, () => item);
        }

        /// <summary>
        /// The items whose field equals the value, for a query of one Eq
        /// </summary>
        public ListItemCollection GetItems(CamlQuery query)
        {
            return new ListItemCollection(Context, () =>
            {
                // Single throws unless the ViewXml holds exactly one Eq, and Equals against the
                // Value text never matches a non-string field; real CAML has more operators and
                // typed values.
                var eq = XElement.Parse(query.ViewXml).Descendants("Eq").Single();
                var field = (string)eq.Element("FieldRef").Attribute("Name");
                return data().Items.Where(item => item.Fields.ContainsKey(field) && Equals(item.Fields[field], eq.Element("Value").Value))
                    .Select(item => new ListItem(Context, () => item));
            });
        }
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        internal ListItemCollection(ClientRuntimeContext context, Func<IEnumerable<ListItem>> items) : base(context, items)
        {
        }
    }

    public class ListItem : ClientObject
    {
        private readonly Func<ItemData> data;
        private readonly Dictionary<string, object> changes = new Dictionary<string, object>();

        internal ListItem(ClientRuntimeContext context, Func<ItemData> data) : base(context, data)
        {
            this.data = data;
        }

        /// <summary>
        /// Setter only, while the real ListItem indexer also reads a field value.
        /// </summary>
        public object this[string fieldName]
        {
            set { changes[fieldName] = value; }
        }

        /// <summary>
        /// Reads live server data without Load or ExecuteQuery, whereas the real library throws
        /// PropertyOrFieldNotInitializedException for a property that was not loaded.
        /// </summary>
        public Dictionary<string, object> FieldValues => data().Fields;

        public AttachmentCollection AttachmentFiles => new AttachmentCollection(Context, data);

        public void Update()
        {
            var values = changes.ToList();
            changes.Clear();
            Context.Enqueue(() => values.ForEach(value => data().Fields[value.Key] = value.Value));
        }

        public void DeleteObject()
        {
            Context.Enqueue(() => data().Owner.Remove(data()));
        }
    }

    public class AttachmentCreationInformation
    {
        public Stream ContentStream { get; set; }
        public string FileName { get; set; }
    }

    public class Attachment
    {
        public string FileName { get; internal set; }
    }

    public class AttachmentCollection : ClientObjectCollection<Attachment>
    {
        private readonly Func<ItemData> item;

        internal AttachmentCollection(ClientRuntimeContext context, Func<ItemData> item)
            : base(context, () => item().Attachments.Keys.Select(name => new Attachment { FileName = name }))
        {
            this.item = item;
        }

        public Attachment Add(AttachmentCreationInformation parameters)
        {
            var name = parameters.FileName;
            var content = SiteData.ReadAll(parameters.ContentStream);
            Context.Enqueue(() => item().Attachments.Add(name, content));
            return new Attachment { FileName = name };
        }
    }

    public class Folder : ClientObject
    {
        private readonly Func<FolderData> data;

        internal Folder(ClientRuntimeContext context, Func<FolderData> data) : base(context, data)
        {
            this.data = data;
        }

        public string ServerRelativeUrl => data().Path;
        public FileCollection Files => new FileCollection(Context, data);
        public FolderCollection Folders => new FolderCollection(Context, data);
    }

    public class FolderCollection
    {
        private readonly ClientRuntimeContext context;
        private readonly Func<FolderData> folder;

        internal FolderCollection(ClientRuntimeContext context, Func<FolderData> folder)
        {
            this.context = context;
            this.folder = folder;
        }

        public Folder Add(string url)
        {
            context.Enqueue(() => context.Site.AddFolder(SiteData.Combine(folder().Path, url)));
            return new Folder(context, () => context.Site.Folder(SiteData.Combine(folder().Path, url)));
        }
    }

    public class FileCreationInformation
    {
        public Stream ContentStream { get; set; }
        public bool Overwrite { get; set; }
        public string Url { get; set; }
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        private readonly Func<FolderData> folder;

        internal FileCollection(ClientRuntimeContext context, Func<FolderData> folder)
            : base(context, () => folder().Files.Values.Select(file => new File(context, () => file)))
        {
            this.folder = folder;
        }

        public File Add(FileCreationInformation parameters)
        {
            var url = parameters.Url;
            var overwrite = parameters.Overwrite;
            var content = SiteData.ReadAll(parameters.ContentStream);
            Context.Enqueue(() => Context.Site.Write(SiteData.Combine(folder().Path, url), content, overwrite));
            return new File(Context, () => Context.Site.File(SiteData.Combine(folder().Path, url)));
        }
    }

    public class File : ClientObject
    {
        private readonly Func<FileData> data;

        internal File(ClientRuntimeContext context, Func<FileData> data) : base(context, data)
        {
            this.data = data;
        }

        public string Name => data().Name;
        public long Length => data().Content.Length;
        public CheckOutType CheckOutType => data().CheckedOut ? CheckOutType.Online : CheckOutType.None;
        public ListItem ListItemAllFields => new ListItem(Context, () => data().Item);

        /// <summary>
        /// Writes at once, not at ExecuteQuery
        /// </summary>
        public static void SaveBinaryDirect(ClientContext context, string serverRelativeUrl, Stream stream, bool overwriteIfExists)
        {
            var content = SiteData.ReadAll(stream);
            lock (SiteData.Sites)
                context.Site.Write(serverRelativeUrl, content, overwriteIfExists);
        }

        public void CheckOut()
        {
            Context.Enqueue(() => data().CheckOut(true));
        }

        public void CheckIn(string comment, CheckinType checkInType)
        {
            // The comment and the check-in type are ignored here, while the real server records
            // both.
            Context.Enqueue(() => data().CheckOut(false));
        }

        public void DeleteObject()
        {
            Context.Enqueue(() => data().Folder.Files.Remove(data().Name));
        }

        public ClientResult<long> StartUpload(Guid uploadId, Stream stream)
        {
            Context.Enqueue(() => Context.Site.StartUpload(uploadId));
            return ContinueUpload(uploadId, 0, stream);
        }

        public ClientResult<long> ContinueUpload(Guid uploadId, long fileOffset, Stream stream)
        {
            var chunk = SiteData.ReadAll(stream);
            var uploaded = new ClientResult<long>();
            Context.Enqueue(() => uploaded.Value = Context.Site.Upload(uploadId, fileOffset, chunk, false).Length);
            return uploaded;
        }

        public File FinishUpload(Guid uploadId, long fileOffset, Stream stream)
        {
            var chunk = SiteData.ReadAll(stream);
            Context.Enqueue(() => data().Content = Context.Site.Upload(uploadId, fileOffset, chunk, true).ToArray());
            return this;
        }
    }
}
