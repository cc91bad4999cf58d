// Stand-in for the Team Foundation client assembly Microsoft.TeamFoundation.WorkItemTracking.Client
// (not available here): the work item store, work items with their fields and links, and a WIQL
// reader for the queries TFSWorkItem builds, over the stand-in server of Microsoft.TeamFoundation.Common.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.StandIn;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public enum CoreField
    {
        Id,
        Title,
        TeamProject,
        WorkItemType,
        State,
        AssignedTo
    }

    public class WorkItemStore
    {
        public WorkItemStore(string teamProjectCollectionUri)
        {
            TeamProjectCollectionUri = new Uri(teamProjectCollectionUri);
            ServerState.Load();
        }

        public Uri TeamProjectCollectionUri { get; }

        public RegisteredLinkTypeCollection RegisteredLinkTypes { get; } = new RegisteredLinkTypeCollection();

        /// <summary>Runs a WIQL query; it is read and evaluated when the result is enumerated.</summary>
        public WorkItemCollection Query(string wiql) => new WorkItemCollection(this, wiql);

        /// <summary>The work item, or null when no work item has that id.</summary>
        public WorkItem GetWorkItem(int id)
        {
            // A missing id gives null in this stub, while the real store throws
            // DeniedOrNotExistException.
            WorkItemData data = ServerState.Load().WorkItems.FirstOrDefault(w => w.Id == id);
            return data == null ? null : new WorkItem(this, data);
        }
    }

    public class WorkItemCollection : IEnumerable<WorkItem>
    {
        private readonly WorkItemStore m_store;
        private readonly string m_wiql;

        internal WorkItemCollection(WorkItemStore store, string wiql)
        {
            m_store = store;
            m_wiql = wiql;
        }

        public IEnumerator<WorkItem> GetEnumerator()
        {
            // The WIQL is parsed only here, and the server file is read again on each enumeration.
            // A bad query therefore throws when the result is enumerated, not from Query as in the
            // real client, and it throws InvalidOperationException rather than the client's
            // ValidationException. Results always come in ascending Id order.
            ServerState state = ServerState.Load();
            Func<WorkItemData, bool> where = new WiqlReader(m_wiql, state.AuthorizedUser).Read();
            return state.WorkItems.Where(where).OrderBy(w => w.Id).Select(w => new WorkItem(m_store, w)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class WorkItem
    {
        private readonly WorkItemStore m_store;
        private readonly WorkItemData m_data;

        internal WorkItem(WorkItemStore store, WorkItemData data)
        {
            m_store = store;
            m_data = data;
            Fields = new FieldCollection(data);
            // Every stored URI comes back as a Fixed in Changeset link, because the stored data
            // keeps no link type. The real work item keeps each link's own type.
            Links = new LinkCollection(data.Links.Select(uri => (Link)new ExternalLink(store.RegisteredLinkTypes["Fixed in Changeset"], uri)));
        }

        public int Id => m_data.Id;

        public FieldCollection Fields { get; }

        public LinkCollection Links { get; }

        /// <summary>The history entry stored with the next Save.</summary>
        public string History { get; set; }

        public void Save()
        {
            ServerState state = ServerState.Load();
            WorkItemData stored = state.WorkItems.First(w => w.Id == m_data.Id);
            // Save stores only the links and the history entry. Fields are read-only in this stub,
            // while the real Field.Value can be set, validated and saved.
            stored.Links = Links.OfType<ExternalLink>().Select(l => l.LinkedArtifactUri).ToList();
            if (!string.IsNullOrEmpty(History))
            {
                stored.History.Add(History);
            }
            state.Save();
            History = null;
        }
    }

    public class FieldCollection
    {
        private readonly WorkItemData m_data;

        internal FieldCollection(WorkItemData data) => m_data = data;

        public Field this[CoreField field]
        {
            get
            {
                switch (field)
                {
                    case CoreField.Id: return new Field(m_data.Id);
                    case CoreField.Title: return new Field(m_data.Title);
                    case CoreField.TeamProject: return new Field(m_data.TeamProject);
                    case CoreField.WorkItemType: return new Field(m_data.WorkItemType);
                    case CoreField.State: return new Field(m_data.State);
                    default: return new Field(m_data.AssignedTo);
                }
            }
        }
    }

    public class Field
    {
        internal Field(object value) => Value = value;

        public object Value { get; }
    }

    public abstract class Link
    {
    }

    public class ExternalLink : Link
    {
        public ExternalLink(RegisteredLinkType registeredLinkType, string artifactUri)
        {
            ArtifactLinkType = registeredLinkType;
            LinkedArtifactUri = artifactUri;
        }

        public RegisteredLinkType ArtifactLinkType { get; }

        public string LinkedArtifactUri { get; }

        public override bool Equals(object obj) => obj is ExternalLink other
            && other.ArtifactLinkType.Name == ArtifactLinkType.Name
            && string.Equals(other.LinkedArtifactUri, LinkedArtifactUri, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(LinkedArtifactUri);
    }

    public class LinkCollection : IEnumerable<Link>
    {
        private readonly List<Link> m_links;

        internal LinkCollection(IEnumerable<Link> links) => m_links = links.ToList();

        public int Count => m_links.Count;

        public bool Contains(Link link) => m_links.Contains(link);

        public int Add(Link link)
        {
            m_links.Add(link);
            return m_links.Count - 1;
        }

        public IEnumerator<Link> GetEnumerator() => m_links.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RegisteredLinkType
    {
        internal RegisteredLinkType(string name) => Name = name;

        public string Name { get; }
    }

    public class RegisteredLinkTypeCollection
    {
        private static readonly string[] s_names = { "Fixed in Changeset", "Source Code File", "Test Result" };

        public RegisteredLinkType this[string name]
        {
            get
            {
                if (!s_names.Contains(name))
                {
                    throw new KeyNotFoundException("The link type " + name + " is not registered.");
                }
                return new RegisteredLinkType(name);
            }
        }
    }

    /// <summary>
    /// Reads "select ... from WorkItems where &lt;condition&gt; [order by System.ID]": conditions of
    /// Field = 'value', Field &lt;&gt; 'value' and Field = @me, joined by and, or, not and
    /// parentheses. Anything else throws.
    /// </summary>
    internal sealed class WiqlReader
    {
        private readonly List<string> m_tokens = new List<string>();
        private readonly string m_me;
        private int m_position;

        public WiqlReader(string wiql, string me)
        {
            m_me = me;
            for (int i = 0; i < wiql.Length;)
            {
                char c = wiql[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '\'')
                {
                    int start = i++;
                    while (true)
                    {
                        if (i >= wiql.Length)
                        {
                            throw new InvalidOperationException("TF51006: The query statement has an unterminated string.");
                        }
                        if (wiql[i++] == '\'')
                        {
                            // A doubled quote stands for one quote inside the literal.
                            if (i < wiql.Length && wiql[i] == '\'')
                            {
                                i++;
                                continue;
                            }
                            break;
                        }
                    }
                    m_tokens.Add(wiql.Substring(start, i - start));
                }
                else if (c == '<' && i + 1 < wiql.Length && wiql[i + 1] == '>')
                {
                    m_tokens.Add("<>");
                    i += 2;
                }
                else if ("(),=".IndexOf(c) >= 0)
                {
                    m_tokens.Add(c.ToString());
                    i++;
                }
                else
                {
                    int start = i;
                    while (i < wiql.Length && (char.IsLetterOrDigit(wiql[i]) || wiql[i] == '.' || wiql[i] == '@' || wiql[i] == '_'))
                    {
                        i++;
                    }
                    if (i == start)
                    {
                        // Square brackets, which real WIQL puts around field names as in
                        // [System.Title], are not read and throw here.
                        throw Unreadable(c.ToString());
                    }
                    m_tokens.Add(wiql.Substring(start, i - start));
                }
            }
        }

        public Func<WorkItemData, bool> Read()
        {
            Expect("select");
            while (!Is("from"))
            {
                Next();
            }
            Expect("from");
            if (!Is("WorkItem") && !Is("WorkItems"))
            {
                throw Unreadable(Peek());
            }
            Next();
            Func<WorkItemData, bool> where = _ => true;
            if (Is("where"))
            {
                Next();
                where = Or();
            }
            if (Is("order"))
            {
                Next();
                Expect("by");
                // The order by field is checked but its order is ignored. Asc, desc or a second
                // sort field make Read throw, where the real client sorts by the clause.
                Field(Next());
            }
            if (m_position < m_tokens.Count)
            {
                throw Unreadable(Peek());
            }
            return where;
        }

        private Func<WorkItemData, bool> Or()
        {
            Func<WorkItemData, bool> left = And();
            while (Is("or"))
            {
                Next();
                Func<WorkItemData, bool> l = left, right = And();
                left = w => l(w) || right(w);
            }
            return left;
        }

        private Func<WorkItemData, bool> And()
        {
            Func<WorkItemData, bool> left = Not();
            while (Is("and"))
            {
                Next();
                Func<WorkItemData, bool> l = left, right = Not();
                left = w => l(w) && right(w);
            }
            return left;
        }

        private Func<WorkItemData, bool> Not()
        {
            if (Is("not"))
            {
                Next();
                Func<WorkItemData, bool> inner = Not();
                return w => !inner(w);
            }
            if (Is("("))
            {
                Next();
                Func<WorkItemData, bool> inner = Or();
                Expect(")");
                return inner;
            }
            Func<WorkItemData, string> field = Field(Next());
            string op = Next();
            // Only = and <> are accepted. Real WIQL operators such as <, in, under or contains
            // throw here.
            if (op != "=" && op != "<>")
            {
                throw Unreadable(op);
            }
            string token = Next();
            string value;
            if (token.Equals("@me", StringComparison.OrdinalIgnoreCase))
            {
                value = m_me;
            }
            else if (token.StartsWith("'"))
            {
                value = token.Substring(1, token.Length - 2).Replace("''", "'");
            }
            else
            {
                // Unquoted values, such as a bare number after System.Id, throw here, though real
                // WIQL accepts them.
                throw Unreadable(token);
            }
            bool equal = op == "=";
            return w => string.Equals(field(w), value, StringComparison.OrdinalIgnoreCase) == equal;
        }

        private static Func<WorkItemData, string> Field(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "system.id": return w => w.Id.ToString();
                case "system.title": return w => w.Title;
                case "system.teamproject": return w => w.TeamProject;
                case "system.workitemtype": return w => w.WorkItemType;
                case "system.state": return w => w.State;
                case "system.assignedto": return w => w.AssignedTo;
                default: throw new InvalidOperationException("TF51005: The query references a field that does not exist. The error is caused by " + name + ".");
            }
        }

        private bool Is(string token) => m_position < m_tokens.Count && m_tokens[m_position].Equals(token, StringComparison.OrdinalIgnoreCase);

        private string Peek() => m_position < m_tokens.Count ? m_tokens[m_position] : "end of query";

        private string Next()
        {
            if (m_position >= m_tokens.Count)
            {
                throw Unreadable("end of query");
            }
            return m_tokens[m_position++];
        }

        private void Expect(string token)
        {
            if (!Is(token))
            {
                throw Unreadable(Peek());
            }
            m_position++;
        }

        private static Exception Unreadable(string near) =>
            new InvalidOperationException("TF51006: The query statement could not be read near " + near + ".");
    }
}
