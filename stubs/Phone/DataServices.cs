// Stand-in for the phone's data services client (WCF Data Services), which keeps its data in a local store in place of the OData service.
// The store is a folder (environment variable LOWDB_STORE, default ./lowdb-store) holding one JSON file per entity set,
// <folder>/<entitySet>.json: an array of the entities, rows in key order. The service root Uri is kept but never contacted.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Data.Services.Common;

namespace System.Data.Services.Common
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DataServiceKeyAttribute : Attribute
    {
        public DataServiceKeyAttribute(params string[] keyNames) { KeyNames = Array.AsReadOnly(keyNames); }
        public ReadOnlyCollection<string> KeyNames { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EntitySetAttribute : Attribute
    {
        public EntitySetAttribute(string entitySet) { EntitySet = entitySet; }
        public string EntitySet { get; }
    }
}

namespace System.Data.Services.Client
{
    public class DataServiceContext
    {
        // A tracked entity: added (insert on save) or loaded (update on save if its values differ from the snapshot).
        private sealed class Entry
        {
            public object Entity;
            public string EntitySet;
            public bool Added;
            public string Snapshot;       // the entity's values (as JSON) at load or last save
            public object[] SnapshotKey;  // its key then
        }

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            WriteIndented = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };
        private static readonly IComparer KeyOrder = Comparer<object>.Create((a, b) => CompareKeys(KeyOf(a), KeyOf(b)));

        private readonly Uri serviceRoot;
        private readonly string store;
        private readonly List<Entry> entries = new List<Entry>();

        public DataServiceContext(Uri serviceRoot)
        {
            this.serviceRoot = serviceRoot;
            string folder = Environment.GetEnvironmentVariable("LOWDB_STORE");
            store = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "lowdb-store" : folder);
        }

        public DataServiceQuery<T> CreateQuery<T>(string entitySetName)
        {
            return new DataServiceQuery<T>(new StoreQueryProvider(this, entitySetName, typeof(T)));
        }

        // Writes the changes to the store now; the callback is queued on the UI dispatcher. A save that fails
        // (a set that can't be read or written) is reported by EndSaveChanges, and its changes stay pending.
        public IAsyncResult BeginSaveChanges(AsyncCallback callback, object state)
        {
            var done = new TaskCompletionSource<object>(state);
            try
            {
                // Every changed set is read before any is written, so a set that can't be read fails the whole save.
                var sets = entries.Where(e => e.Added || Serialize(e.Entity) != e.Snapshot).GroupBy(e => e.EntitySet)
                    .Select(set => (set, rows: ReadSet(set.First().Entity.GetType(), set.Key).Cast<object>().ToList())).ToList();
                foreach (var (set, rows) in sets)
                {
                    Type type = set.First().Entity.GetType();
                    foreach (Entry e in set)
                    {
                        object[] key = KeyOf(e.Entity);
                        rows.RemoveAll(r => CompareKeys(KeyOf(r), key) == 0 || (e.SnapshotKey != null && CompareKeys(KeyOf(r), e.SnapshotKey) == 0));
                        rows.Add(e.Entity);
                    }
                    WriteSet(type, set.Key, rows);
                }
                foreach (Entry e in entries)
                {
                    e.Added = false;
                    e.Snapshot = Serialize(e.Entity);
                    e.SnapshotKey = KeyOf(e.Entity);
                }
                done.SetResult(null);
            }
            catch (Exception error)
            {
                done.SetException(error);
            }
            if (callback != null) System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() => callback(done.Task));
            return done.Task;
        }

        // Ends a save: throws the error that made it fail.
        public void EndSaveChanges(IAsyncResult asyncResult)
        {
            ((Task)asyncResult).GetAwaiter().GetResult();
        }

        // Tracks an entity read from the store, with a snapshot of its values.
        internal void AttachLoaded(object entity, string entitySet)
        {
            entries.Add(new Entry { Entity = entity, EntitySet = entitySet, Snapshot = Serialize(entity), SnapshotKey = KeyOf(entity) });
        }

        // Tracks an entity added to a DataServiceCollection, unless this context already tracks that object.
        internal void AddIfNew(object entity)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (entries.Exists(e => ReferenceEquals(e.Entity, entity))) return;
            Type type = entity.GetType();
            string set = type.GetCustomAttribute<EntitySetAttribute>()?.EntitySet
                ?? throw new InvalidOperationException(type + " has no [EntitySet] attribute.");
            entries.Add(new Entry { Entity = entity, EntitySet = set, Added = true });
        }

        // The rows of an entity set as a T[] in key order; a missing file or folder is an empty set.
        internal Array ReadSet(Type type, string entitySet)
        {
            string text;
            try { text = File.ReadAllText(Path.Combine(store, entitySet + ".json")); }
            catch (FileNotFoundException) { return Array.CreateInstance(type, 0); }
            catch (DirectoryNotFoundException) { return Array.CreateInstance(type, 0); }
            var rows = (Array)JsonSerializer.Deserialize(text, type.MakeArrayType(), Json) ?? Array.CreateInstance(type, 0);
            Array.Sort(rows, KeyOrder);
            return rows;
        }

        // Writes the whole file: to a temp file first, then moved over the old one, so a reader never sees half a file.
        private void WriteSet(Type type, string entitySet, List<object> rows)
        {
            Array array = Array.CreateInstance(type, rows.Count);
            for (int i = 0; i < rows.Count; i++) array.SetValue(rows[i], i);
            Array.Sort(array, KeyOrder);
            Directory.CreateDirectory(store);
            string path = Path.Combine(store, entitySet + ".json");
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(array, type.MakeArrayType(), Json));
            File.Move(temp, path, true);
        }

        private static string Serialize(object entity)
        {
            return JsonSerializer.Serialize(entity, entity.GetType(), Json);
        }

        private static object[] KeyOf(object entity)
        {
            Type type = entity.GetType();
            var key = type.GetCustomAttribute<DataServiceKeyAttribute>()
                ?? throw new InvalidOperationException(type + " has no [DataServiceKey] attribute.");
            return key.KeyNames.Select(name => type.GetProperty(name).GetValue(entity)).ToArray();
        }

        // Key order: property by property; strings compare ordinally.
        private static int CompareKeys(object[] a, object[] b)
        {
            for (int i = 0; i < a.Length; i++)
            {
                int c = a[i] is string || b[i] is string
                    ? string.CompareOrdinal((string)a[i], (string)b[i])
                    : Comparer.Default.Compare(a[i], b[i]);
                if (c != 0) return c;
            }
            return 0;
        }
    }

    public class DataServiceQuery<T> : IOrderedQueryable<T>
    {
        internal DataServiceQuery(StoreQueryProvider provider, Expression expression = null)
        {
            Provider = provider;
            Expression = expression ?? Expression.Constant(this);
        }

        public Type ElementType => typeof(T);
        public Expression Expression { get; }
        public IQueryProvider Provider { get; }

        public IEnumerator<T> GetEnumerator() => ((StoreQueryProvider)Provider).Run<T>(Expression).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Runs a query's expression over the rows of its entity set, read from the store at that moment.
    internal sealed class StoreQueryProvider : IQueryProvider
    {
        private static readonly IQueryProvider InMemory = Array.Empty<object>().AsQueryable().Provider;
        private readonly DataServiceContext context;
        private readonly string entitySet;
        private readonly Type entityType;

        public StoreQueryProvider(DataServiceContext context, string entitySet, Type entityType)
        {
            this.context = context;
            this.entitySet = entitySet;
            this.entityType = entityType;
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression) => new DataServiceQuery<TElement>(this, expression);

        public IQueryable CreateQuery(Expression expression)
        {
            Type element = expression.Type.GetInterfaces().Append(expression.Type)
                .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0];
            return (IQueryable)Activator.CreateInstance(typeof(DataServiceQuery<>).MakeGenericType(element),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { this, expression }, null);
        }

        public TResult Execute<TResult>(Expression expression) => (TResult)Execute(expression);

        public object Execute(Expression expression)
        {
            object result = InMemory.Execute(Bind(expression));
            if (result != null && result.GetType() == entityType) context.AttachLoaded(result, entitySet);
            return result;
        }

        // Reads the store: replaces each root DataServiceQuery in the expression with its set's rows. Throws if the store can't be read.
        public Expression Bind(Expression expression) => new StoreBinder().Visit(expression);

        // Runs a bound (or unbound) expression now and tracks the entities it returns.
        public List<T> Run<T>(Expression expression)
        {
            List<T> items = InMemory.CreateQuery<T>(Bind(expression)).ToList();
            if (typeof(T) == entityType)
                foreach (T item in items) context.AttachLoaded(item, entitySet);
            return items;
        }

        private sealed class StoreBinder : ExpressionVisitor
        {
            protected override Expression VisitConstant(ConstantExpression node)
            {
                if (node.Value is IQueryable query && query.Provider is StoreQueryProvider p)
                    return Expression.Constant(p.context.ReadSet(p.entityType, p.entitySet).AsQueryable(), typeof(IQueryable<>).MakeGenericType(p.entityType));
                return node;
            }
        }
    }

    public class DataServiceCollection<T> : ObservableCollection<T>
    {
        private readonly DataServiceContext context;

        public DataServiceCollection(DataServiceContext context)
        {
            this.context = context;
        }

        public event EventHandler<LoadCompletedEventArgs> LoadCompleted;

        // The local store does not page.
        public DataServiceQueryContinuation<T> Continuation => null;

        public bool LoadNextPartialSetAsync() => false;

        // Runs the query now; the collection is filled and LoadCompleted raised from the UI dispatcher queue.
        public void LoadAsync(IQueryable<T> query)
        {
            var provider = (StoreQueryProvider)query.Provider;
            Expression bound;
            try { bound = provider.Bind(query.Expression); }
            catch (Exception error)
            {
                System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() => LoadCompleted?.Invoke(this, new LoadCompletedEventArgs(error)));
                return;
            }
            List<T> items = provider.Run<T>(bound); // tracked as loaded, so adding them below is not an insert
            System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                Clear();
                foreach (T item in items) Add(item);
                LoadCompleted?.Invoke(this, new LoadCompletedEventArgs(null));
            });
        }

        protected override void InsertItem(int index, T item)
        {
            context.AddIfNew(item);
            base.InsertItem(index, item);
        }
    }

    public class DataServiceQueryContinuation<T>
    {
    }

    public class LoadCompletedEventArgs : EventArgs
    {
        internal LoadCompletedEventArgs(Exception error) { Error = error; }
        public Exception Error { get; }
    }
}
