// Stand-in for the taxonomy part of the SharePoint client library (Microsoft.SharePoint.Client.Taxonomy): term stores and
// term sets that exist from their first reference by id, and the terms that CreateTerm adds, on the in-memory server.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TaxonomySession
    {
        private readonly ClientRuntimeContext context;

        private TaxonomySession(ClientRuntimeContext context)
        {
            this.context = context;
        }

        public static TaxonomySession GetTaxonomySession(ClientRuntimeContext context) => new TaxonomySession(context);

        public TermStoreCollection TermStores => new TermStoreCollection(context);
    }

    public class TermStoreCollection
    {
        private readonly ClientRuntimeContext context;

        internal TermStoreCollection(ClientRuntimeContext context)
        {
            this.context = context;
        }

        public TermStore GetById(Guid id) => new TermStore(context, id);
    }

    public class TermStore
    {
        private readonly ClientRuntimeContext context;
        private readonly Guid id;

        internal TermStore(ClientRuntimeContext context, Guid id)
        {
            this.context = context;
            this.id = id;
        }

        public TermSet GetTermSet(Guid termSetId) => new TermSet(context, SiteData.TermSet(id, termSetId));
    }

    public class TermSetItem : ClientObject
    {
        internal readonly TermData Data;

        internal TermSetItem(ClientRuntimeContext context, TermData data) : base(context, () => data)
        {
            Data = data;
        }

        public TermCollection Terms => new TermCollection(Context, () => Data.Terms.Select(term => new Term(Context, term)));

        public Term CreateTerm(string name, int lcid, Guid newTermId)
        {
            // The lcid is ignored here, while the real CreateTerm uses it as the language of the
            // term's label.
            var term = new TermData { Name = name, Id = newTermId };
            // Duplicate names and ids are accepted here, whereas the real term store refuses a
            // second term with the same label under one parent.
            Context.Enqueue(() => Data.Terms.Add(term));
            return new Term(Context, term);
        }
    }

    public class TermSet : TermSetItem
    {
        internal TermSet(ClientRuntimeContext context, TermData data) : base(context, data)
        {
        }
    }

    public class Term : TermSetItem
    {
        internal Term(ClientRuntimeContext context, TermData data) : base(context, data)
        {
        }

        public string Name => Data.Name;
        public Guid Id => Data.Id;
        public int TermsCount => Data.Terms.Count;
    }

    public class TermCollection : ClientObjectCollection<Term>
    {
        internal TermCollection(ClientRuntimeContext context, Func<IEnumerable<Term>> items) : base(context, items)
        {
        }
    }
}
