/*
 * Wraps JSON-shaped data (string-keyed dictionaries, object lists and scalar values) in a tree of
 * Entity nodes. Each node is created on demand by Get and cached in its parent under the text of
 * its key. Json.Deserialize turns text into those containers, and Entity.Update merges new data
 * in. Dictionaries merge key by key through child entities, lists replace the whole subtree and
 * invalidate it, and scalars replace the value. Policies form a path tree with a "<any>" wildcard;
 * each entity looks up its own policy by full path when it is built, and that policy can re-key
 * list items and attach create, update and invalidate callbacks. InterEntity keeps a root plus a
 * key path, caches the resolved entity and resolves it again once that entity is invalid,
 * rebuilding its root from the static DataRoot when needed. Log only forwards entity actions and
 * exceptions to whoever subscribes to its events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DataEntity
{
    /// <summary>
    /// One node of the policy path tree: children are keyed by single path segments, and Policy is
    /// the policy attached to the path that ends here (null if none).
    /// </summary>
    public class PolicyNode
    {
        /// <summary>
        /// Wildcard segment. A child stored under this key matches any segment that has no exact
        /// child of its own.
        /// </summary>
        public const string Any = "<any>";
        public Policy Policy;

        private readonly Dictionary<string, PolicyNode> _children = new Dictionary<string, PolicyNode>();

        /// <summary>
        /// An exact match wins over the wildcard. With children "items" and "&lt;any&gt;",
        /// Get("items") returns the first, Get("x") returns the wildcard child, and without a
        /// wildcard Get("x") returns null.
        /// </summary>
        public PolicyNode Get(string key)
        {
            PolicyNode child;
            _children.TryGetValue(key, out child);
            if (child != null)
            {
                return child;
            }
            _children.TryGetValue(Any, out child);
            return child;
        }

        /// <summary>
        /// Used only when building the tree: it adds the missing node, so a later Add for the same
        /// path reaches the same node and overwrites its Policy.
        /// </summary>
        public PolicyNode GetOrCreate(string key)
        {
            PolicyNode node;
            _children.TryGetValue(key, out node);
            if (node == null)
            {
                node = new PolicyNode();
                _children[key] = node;
            }
            return node;
        }

        /// <summary>
        /// Depth-first search over all descendants; this node's own Policy is not checked.
        /// HasAction matches the exact action type, so a subclass action does not count for its
        /// base type.
        /// </summary>
        public bool HasPolicyInChildren<T>() where T : Policy.PolicyAction
        {
            foreach (PolicyNode node in _children.Values)
            {
                if (node.Policy != null && node.Policy.HasAction<T>())
                {
                    return true;
                }
                if (node.HasPolicyInChildren<T>())
                {
                    return true;
                }
            }
            return false;
        }

        public override string ToString()
        {
            return GetTree(string.Empty, string.Empty);
        }

        /// <summary>
        /// Each level of depth adds two spaces to the prefix, so the dump shows nesting by
        /// indentation.
        /// </summary>
        protected string GetTree(string prefix, string key)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}node: {1}\n", prefix, key);
            if (Policy != null)
            {
                sb.AppendFormat("{0}policies: {1}\n", prefix, Policy);
            }
            foreach (KeyValuePair<string, PolicyNode> c in _children)
            {
                sb.Append(c.Value.GetTree(prefix + "  ", c.Key));
            }
            return sb.ToString();
        }
    }
    /// <summary>
    /// Inside this namespace, the name Func resolves to these delegates rather than System.Func, so
    /// the creator parameters and lambdas in InterEntity use these types.
    /// </summary>
    public delegate TResult Func<in T, out TResult>(T a);

    public delegate TResult Func<in T1, in T2, out TResult>(T1 a, T2 b);

    /// <summary>
    /// Lazily resolved handle to an entity, given as a root (an Entity or another InterEntity) plus
    /// a key path. The resolved entity is cached and looked up again only after it becomes invalid,
    /// for example after a list update has replaced it.
    /// </summary>
    public class InterEntity
    {
        /// <summary>
        /// Holds the exception from the most recent failed resolution; Get resets it to null each
        /// time.
        /// </summary>
        public Exception GetterException { get; protected set; }

        private Entity _root;
        /// <summary>
        /// The root's full path as segments, with numeric segments parsed to int. "/items/3" splits
        /// into "", "items", "3"; the empty part is skipped, giving ["items", 3].
        /// </summary>
        private readonly object[] _rootPath;
        /// <summary>
        /// When set, every re-resolution goes through this handle first. Get also sets it when it
        /// rebuilds an invalidated root from DataRoot, so later calls take that branch.
        /// </summary>
        private InterEntity _interRoot;
        private readonly object[] _keys;
        /// <summary>
        /// Cached result of the last resolution.
        /// </summary>
        private Entity _lastChild;

        public bool IsRequired;
        /// <summary>
        /// Static fallback tree. When a handle's Entity root has been invalidated, Get finds that
        /// root again by walking _rootPath from here.
        /// </summary>
        public static Entity DataRoot = null;

        /// <summary>
        /// Walks the keys one by one from root, and with no keys it returns root itself. The first
        /// key that throws stops the walk: the exception goes out through getterException, it is
        /// logged only when required is true, and Entity.Invalid is returned. An invalid entity's
        /// Get returns Invalid without throwing, so once the walk passes through an invalid node it
        /// yields Invalid with no exception.
        /// </summary>
        public static Entity GetChild(Entity root, bool required, out Exception getterException, params object[] keys)
        {
            Entity child = root;
            getterException = null;
            for (int i = 0; i < keys.Length; ++i)
            {
                try
                {
                    child = child.Get(keys[i]);
                }
                catch (Exception e)
                {
                    if (required)
                    {
                        Log.Exception(e);
                    }
                    getterException = e;
                    return Entity.Invalid;
                }
            }
            return child;
        }

        /// <summary>
        /// An invalid root is only logged, together with the requested key path joined by "/" and
        /// with null keys skipped. The handle is still built, so Get can rebuild the root from
        /// DataRoot later.
        /// </summary>
        public InterEntity(Entity root, bool required, params object[] keys)
        {
            if (!root.IsValid)
            {
                string pathString = string.Empty;
                if (keys != null)
                {
                    for (int i = 0; i < keys.Length; i++)
                    {
                        if (keys[i] == null)
                        {
                            continue;
                        }
                        if (!string.IsNullOrEmpty(pathString))
                        {
                            pathString += "/";
                        }
                        pathString += keys[i].ToString();
                    }
                }
                Log.Exception(new Exception("initializing InterEntity with invalid root, child path: " + pathString));
            }
            string[] rootPath = root.FullPathString.Split('/');
            var pathList = new List<object>();
            for (int i = 0; i < rootPath.Length; i++)
            {
                string element = rootPath[i];
                if (string.IsNullOrEmpty(element))
                {
                    continue;
                }
                int elementInt;
                // Numbers are kept as ints so list children can be indexed by them. A dictionary
                // key such as "3" still resolves, because Entity.Get looks dictionary keys up by
                // key.ToString().
                if (int.TryParse(element, out elementInt))
                {
                    pathList.Add(elementInt);
                }
                else
                {
                    pathList.Add(element);
                }
            }
            _rootPath = pathList.ToArray();
            IsRequired = required;
            GetterException = null;
            _root = root;
            _keys = keys;
        }

        /// <summary>
        /// This form keeps no _rootPath, so its root can be resolved again only through the parent
        /// handle.
        /// </summary>
        public InterEntity(InterEntity root, bool required, params object[] keys)
        {
            IsRequired = required;
            GetterException = null;
            _interRoot = root;
            _keys = keys;
        }

        /// <summary>
        /// Steps run in a fixed order: drop an invalid cached entity, resolve the root (through the
        /// parent handle, or from DataRoot when the Entity root is invalid), stop if that failed,
        /// then walk _keys.
        /// </summary>
        public Entity Get()
        {
            GetterException = null;

            // After a failure the cached value is Entity.Invalid, which is itself invalid, so a
            // failed lookup is retried on the next call instead of staying cached.
            if (_lastChild != null && !_lastChild.IsValid)
            {
                _lastChild = null;
            }
            if (_lastChild == null)
            {
                if (_interRoot != null)
                {
                    _root = _interRoot.Get();
                    GetterException = _interRoot.GetterException;
                }
                else if (_root != null && !_root.IsValid && DataRoot != null && _rootPath != null)
                {
                    _interRoot = new InterEntity(DataRoot, IsRequired, _rootPath);
                    _root = _interRoot.Get();
                    GetterException = _interRoot.GetterException;
                }

                // A failed root resolution returns Invalid without caching it, so the next call
                // starts over.
                if (GetterException != null)
                {
                    return Entity.Invalid;
                }

                Exception childGetterException;
                _lastChild = GetChild(_root, IsRequired, out childGetterException, _keys);
                GetterException = childGetterException;
            }
            return _lastChild;
        }

        public override string ToString()
        {
            return Get().ToString();
        }

        public string ToString(bool withTypes)
        {
            return Get().ToString(withTypes);
        }

        public List<T> GetMyChildren<T>(Func<Entity, T> creator)
        {
            return GetMyChildrenWithKeys(
                (entity, key) => creator(entity));
        }

        /// <summary>
        /// Returns an empty list when this handle does not resolve. Children come in ChildrenKeys
        /// order. Each child found invalid is logged and skipped, and the rest are still passed to
        /// creator along with their keys.
        /// </summary>
        public List<T> GetMyChildrenWithKeys<T>(Func<Entity, object, T> creator)
        {
            var myParent = Get();
            var childrenOfType = new List<T>();
            if (!myParent.IsValid)
            {
                return childrenOfType;
            }
            var childKeys = myParent.ChildrenKeys();
            for (int iChild = 0; iChild < childKeys.Count; iChild++)
            {
                var childKey = childKeys[iChild];
                Entity child = myParent.Get(childKey);
                if (child.IsValid)
                {
                    childrenOfType.Add(creator(child, childKey));
                }
                else
                {
                    Log.Exception(new Exception("child invalid when getting children, path: " + myParent.FullPathString +
                        " key: " + childKey));
                }
            }
            return childrenOfType;
        }

        /// <summary>
        /// A null or unresolvable root gives an empty list rather than an exception.
        /// </summary>
        public static List<T> GetChildren<T>(InterEntity root, Func<Entity, T> creator, params object[] keys)
        {
            if ((root == null) || (!root.Get().IsValid))
            {
                return new List<T>();
            }

            return GetChildrenWithKeys(
                root,
                (entity, index) => creator(entity),
                keys);
        }

        /// <summary>
        /// The keys are wrapped in a non-required handle under root, so missing children are not
        /// logged as required failures.
        /// </summary>
        public static List<T> GetChildrenWithKeys<T>(InterEntity root, Func<Entity, object, T> creator, params object[] keys)
        {
            if ((root == null) || (!root.Get().IsValid))
            {
                return new List<T>();
            }

            var interEntity = new InterEntity(root, false, keys);
            return interEntity.GetMyChildrenWithKeys(creator);
        }

        /// <summary>
        /// On failure it returns default(T) and logs only when required is true. It does not set
        /// GetterException.
        /// </summary>
        public T GetChildValue<T>(bool required, params object[] keys)
        {
            return ValueEntity<T>.GetChildValue(this, required, keys);
        }
    }
    /// <summary>
    /// Static event hub. Action and Exception are internal, so only code in this assembly can raise
    /// them, and with no subscriber the ?.Invoke calls do nothing.
    /// </summary>
    public static class Log
    {

        public static event LogEntityAction LogEntity;

        public static event LogException LogException;

        internal static void Action(Entity entity, EntityActionType type, object param = null)
        {
            LogEntity?.Invoke(entity, type, param);
        }

        internal static void Exception(Exception e)
        {
            LogException?.Invoke(e);
        }
    }

    public enum EntityActionType
    {
        Unknown,
        Create,
        Destroy,
        Update,
        Invalidate,
        CacheValue,
        CacheChild,
        Neglect
    }

    public delegate void LogEntityAction(Entity entity, EntityActionType type, object param = null);
    public delegate void LogException(Exception e);

    /// <summary>
    /// Registry of policies keyed by slash-separated entity paths such as "items/&lt;any&gt;/name",
    /// stored as a PolicyNode tree. Entities consult it by their FullPathString.
    /// </summary>
    public class Policies
    {
        private const char Separator = '/';

        private readonly PolicyNode _node = new PolicyNode();

        /// <summary>
        /// Empty segments are skipped, so "/a/b", "a/b" and "a//b" all reach the same node, and an
        /// empty path sets the policy on the root node. Adding to a path that already has a policy
        /// replaces it.
        /// </summary>
        public void Add(string path, Policy policy)
        {
            string[] keys = path.Split(Separator);
            PolicyNode node = _node;
            for (int i = 0; i < keys.Length; i++)
            {
                string key = keys[i];
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }
                node = node.GetOrCreate(key);
            }
            node.Policy = policy;
        }

        /// <summary>
        /// Walks one node per segment, taking the exact child when it exists and the wildcard
        /// otherwise. It never backtracks: with policies at "a/&lt;any&gt;/y" and "a/x/z", the
        /// lookup for "a/x/y" follows the exact "x", finds no "y" under it and returns null. A null
        /// or empty path returns the root node's policy.
        /// </summary>
        public Policy GetPolicy(string fullPath)
        {
            PolicyNode node = _node;
            if (!string.IsNullOrEmpty(fullPath))
            {
                string[] path = fullPath.Split(Separator);
                foreach (string key in path)
                {
                    if (string.IsNullOrEmpty(key))
                    {
                        continue;
                    }
                    node = node.Get(key);
                    if (node == null)
                    {
                        return null;
                    }
                }
            }
            return node?.Policy;
        }

        /// <summary>
        /// Reaches the node for partialPath with the same exact-or-wildcard rule, then asks whether
        /// any node below it, not the node itself, has an action of type T.
        /// </summary>
        public bool HasPolicyInChildren<T>(string partialPath) where T : Policy.PolicyAction
        {
            PolicyNode node = _node;
            if (!string.IsNullOrEmpty(partialPath))
            {
                string[] path = partialPath.Split(Separator);
                foreach (string key in path)
                {
                    if (string.IsNullOrEmpty(key))
                    {
                        continue;
                    }
                    node = node.Get(key);
                    if (node == null)
                    {
                        return false;
                    }
                }
            }
            return node != null && node.HasPolicyInChildren<T>();
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("POLICIES:");
            sb.AppendLine(_node.ToString());
            return sb.ToString();
        }
    }
    /// <summary>
    /// A set of actions attached to one path. Lookups match the exact runtime type, so
    /// GetAction&lt;ExecuteOnUpdate&gt; never returns an ExecuteOnInvalidate or ExecuteOnCreate.
    /// </summary>
    public class Policy
    {
        public abstract class PolicyAction
        {
            protected PolicyAction()
            { }
        }

        /// <summary>
        /// Marks a list whose items are dictionaries identified by the value of field Key. Entity
        /// converts such a list into a dictionary keyed by that value.
        /// </summary>
        public class ChildKeyInsteadOfIndex : PolicyAction
        {
            public readonly string Key;
            public ChildKeyInsteadOfIndex(string key)
            {
                Key = key;
            }
        }

        /// <summary>
        /// Marks a list whose items are lists identified by their element at position Index. Such a
        /// list is converted the same way, keyed by the text of that element.
        /// </summary>
        public class ChildIndexInsteadOfIndex : PolicyAction
        {
            public readonly int Index;
            public ChildIndexInsteadOfIndex(int index)
            {
                Index = index;
            }
        }

        /// <summary>
        /// Callback run after Entity.Update has applied new data at this path.
        /// </summary>
        public class ExecuteOnUpdate : PolicyAction
        {
            public readonly Action<Entity> ExecuteAction;
            public ExecuteOnUpdate(Action<Entity> action)
            {
                ExecuteAction = action;
            }
        }

        /// <summary>
        /// Callback run at the end of Entity.Invalidate, when the entity is already invalid and its
        /// data is cleared.
        /// </summary>
        public class ExecuteOnInvalidate : ExecuteOnUpdate
        {
            public ExecuteOnInvalidate(Action<Entity> action) : base(action)
            {
            }
        }

        /// <summary>
        /// Callback run through Entity.ExecuteOnCreateChild when data appears at this path.
        /// </summary>
        public class ExecuteOnCreate : ExecuteOnUpdate
        {
            public ExecuteOnCreate(Action<Entity> action) : base(action)
            {
            }
        }

        /// <summary>
        /// When present, Update ignores null data, empty lists and empty dictionaries at this path
        /// instead of applying them.
        /// </summary>
        public class DisableUpdateWithEmptyData : PolicyAction
        {
            public DisableUpdateWithEmptyData()
            {
            }
        }

        private readonly PolicyAction[] _actions;

        public Policy(PolicyAction policyAction) : this(new[] { policyAction })
        { }

        public Policy(PolicyAction[] actions)
        {
            _actions = actions;
        }

        /// <summary>
        /// The first action whose type is exactly T wins. Null entries are skipped, and a null
        /// action array yields null.
        /// </summary>
        public T GetAction<T>() where T : PolicyAction
        {
            if (_actions == null)
            {
                return null;
            }

            for (int i = 0; i < _actions.Length; i++)
            {
                PolicyAction action = _actions[i];
                if (action != null && action.GetType() == typeof(T))
                {
                    return action as T;
                }
            }
            return null;
        }

        public bool HasAction<T>() where T : PolicyAction
        {
            return GetAction<T>() != null;
        }

        /// <summary>
        /// Lists the action type names, each followed by "; ".
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < _actions.Length; i++)
            {
                sb.AppendFormat("{0}; ", _actions[i].GetType());
            }
            return sb.ToString();
        }
    }
    /// <summary>
    /// Typed handle: resolves like InterEntity, then converts the entity's data to T.
    /// </summary>
    public class ValueEntity<T> : InterEntity
    {
        public ValueEntity(Entity root, bool required, params object[] keys) : base(root, required, keys) { }

        /// <summary>
        /// A conversion that throws is logged only when IsRequired is true and is recorded in
        /// GetterException, and the method returns default(T).
        /// </summary>
        public T Value()
        {
            GetterException = null;
            try
            {
                return Get().Value<T>();
            }
            catch (Exception e)
            {
                if (IsRequired)
                {
                    Log.Exception(e);
                }
                GetterException = e;
            }
            return default(T);
        }

        /// <summary>
        /// Returns false only when the resolved entity is invalid or holds null data. A failed
        /// conversion still returns true with the fallback from Entity.Value.
        /// </summary>
        public bool TryGetValue(out T result)
        {
            return Get().TryGetValue(out result);
        }

        public override string ToString()
        {
            return Get().ToString();
        }

        /// <summary>
        /// The out exception from GetChild is discarded. An invalid result converts to default(T),
        /// because Entity.Value returns default for invalid entities.
        /// </summary>
        public static T GetChildValue(InterEntity entity, bool required, params object[] keys)
        {
            try
            {
                Exception getterException;
                return GetChild(entity.Get(), required, out getterException, keys).Value<T>();
            }
            catch (Exception e)
            {
                if (required)
                {
                    Log.Exception(e);
                }
            }
            return default(T);
        }
    }

    /// <summary>
    /// Converts raw data values (strings, numbers, booleans) into requested types. Every failure
    /// becomes null or default rather than an exception.
    /// </summary>
    internal static class Converter
    {
        /// <summary>
        /// Returns default(T) when conversion failed or produced a value of another type.
        /// </summary>
        public static T ConvertToObject<T>(object data)
        {
            object result = ConvertToObject(data, typeof(T));
            if (result == null || !(result is T))
            {
                return default(T);
            }

            return (T)result;
        }

        public static object ConvertToObject(object data, Type type)
        {
            // first test for enum as enum is a subset of other types
            if (type.IsEnum)
            {
                try
                {
                    // The third argument makes name matching ignore case. A null value throws
                    // inside the try and yields null.
                    return Enum.Parse(type, data.ToString(), true);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            // we test for other types:
            try
            {
                // Uses the invariant culture, so a string such as "1.5" parses the same way
                // whatever the current culture is.
                return Convert.ChangeType(data, type, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Data structure with entry point in constructor and children accessors:
    /// - Get(key) returns a child with specific key
    /// - Update can be used to update the data in subtree; data can be accessed without update
    /// </summary>
    public class Entity
    {
        /// <summary>
        /// False for the Invalid sentinel and after Invalidate. Update can set it back to true only
        /// on a root entity, which has a null Path.
        /// </summary>
        public bool IsValid { get; private set; }
        /// <summary>
        /// Taken from a static counter that every construction increments, including the Invalid
        /// sentinel's.
        /// </summary>
        public readonly ulong UniqueID;
        /// <summary>
        /// Key under the parent; null for the root.
        /// </summary>
        public readonly object Path;
        /// <summary>
        /// The root gets string.Empty, because "/" applies only when null is passed. Children
        /// append "/key", so a child of the root is "/items" and its list item is "/items/3".
        /// </summary>
        public readonly string FullPathString;

        /// <summary>
        /// Shared sentinel built through the public constructor and then marked invalid. Update
        /// refuses it, and its Get returns itself.
        /// </summary>
        public static readonly Entity Invalid = new Entity { IsValid = false };
        private static ulong _uniqueID;

        /// <summary>
        /// Child entities keyed by the text of their keys, so int 3 and string "3" share one slot.
        /// </summary>
        private readonly Dictionary<string, Entity> _cache = new Dictionary<string, Entity>();
        private readonly Entity _parent;
        /// <summary>
        /// Holds a Dictionary&lt;string, object&gt;, a List&lt;object&gt;, a scalar value or null.
        /// </summary>
        private object _data;
        /// <summary>
        /// Last converted value from Value&lt;T&gt;. It is cleared when a scalar update or
        /// RemoveAllChildren replaces the data.
        /// </summary>
        private object _cachedValue;

        private readonly Policies _allPolicies;
        /// <summary>
        /// Looked up once in the constructor, so policies added afterwards do not reach entities
        /// that already exist.
        /// </summary>
        private readonly Policy _myPolicy;

        private Type DataType => _data?.GetType() ?? typeof(object);

        #region constructors

        /// <summary>
        /// _myPolicy is set before ConvertData runs because ConvertData reads it to decide whether
        /// to re-key lists. A child registers itself in its parent's cache only when it has a path;
        /// the root and the Invalid sentinel do not.
        /// </summary>
        private Entity(Entity root, object path, object data, Policies policies, string fullPathString)
        {
            UniqueID = ++_uniqueID;
            IsValid = true;
            Path = path;
            FullPathString = fullPathString ?? "/";
            _allPolicies = policies;
            _myPolicy = _allPolicies?.GetPolicy(FullPathString);
            _parent = root;
            Log.Action(this, EntityActionType.Create);
            _data = ConvertData(data);
            if (path != null)
            {
                root?.Cache(this);
            }
        }

        public Entity(Policies policies = null)
            : this(null, null, null, policies, string.Empty)
        {
        }

        ~Entity()
        {
            Log.Action(this, EntityActionType.Destroy);
        }

        #endregion

        #region internal structure access (children)

        /// <summary>
        /// A null key means this entity's own Path, which Cache uses to file a child. A null Path
        /// gives the empty string.
        /// </summary>
        private string GetKey(object key)
        {
            object theKey = key ?? Path;
            if (theKey == null)
            {
                return string.Empty;
            }
            return theKey.ToString();
        }

        /// <summary>
        /// Replaces any entity already cached under the same key text.
        /// </summary>
        private void Cache(Entity entity)
        {
            _cache[entity.GetKey(null)] = entity;
            Log.Action(this, EntityActionType.CacheChild, entity.UniqueID);
        }

        /// <summary>
        /// Removes the cache entry and the raw child data. For a list, RemoveAt shifts the later
        /// items down, so entities cached at later indices would point at the wrong items; they are
        /// invalidated and dropped. Example: a list of 4 losing index 1 now has 3 items, so the
        /// loop clears cached keys 2 and 3. Other key types leave the data untouched.
        /// </summary>
        private void DeleteChildData(object key)
        {
            _cache.Remove(GetKey(key));
            object data = _data;
            if (data is Dictionary<string, object> dict)
            {
                if (key is string stringKey)
                {
                    dict.Remove(stringKey);
                }
            }
            else if (data is List<object> list)
            {
                if (key is int)
                {
                    list.RemoveAt((int)key);
                    for (int i = (int)key + 1; i <= list.Count; i++)
                    {
                        // Invalidate(false) keeps these children from calling back into this
                        // method.
                        GetCached(i)?.Invalidate(false);
                        _cache.Remove(GetKey(i));
                    }
                }
            }
        }

        private Entity GetCached(object key)
        {
            if (!_cache.TryGetValue(GetKey(key), out Entity result))
            {
                return null;
            }
            return result;
        }

        public bool HasCached(object key)
        {
            return GetCached(key) != null;
        }

        public bool HasCachedValue()
        {
            return _cachedValue != null;
        }

        /// <summary>
        /// Lookup order: an invalid entity yields Invalid, then the cache, then the raw data. A
        /// dictionary is read by key.ToString(), and a list goes through FindMatchingChild. A
        /// missing key is rethrown as InvalidKeyException carrying this entity's path. Scalar or
        /// null data throws NoChildException. A newly created child caches itself in its
        /// constructor, so the next Get returns the same instance.
        /// </summary>
        public Entity Get(object key)
        {
            if (!IsValid)
            {
                return Invalid;
            }
            Entity cached = GetCached(key);
            if (cached != null)
            {
                return cached;
            }

            Dictionary<string, object> asDictionary;
            List<object> asList;
            if ((asDictionary = _data as Dictionary<string, object>) != null)
            {
                object data;
                try
                {
                    data = asDictionary[key.ToString()];
                }
                catch (Exception e)
                {
                    throw new Exceptions.InvalidKeyException(GetFullPathString(null), key, e);
                }
                return new Entity(this, key, data, _allPolicies, GetFullPathString(key));
            }

            if ((asList = _data as List<object>) != null)
            {
                object data;
                try
                {
                    data = FindMatchingChild(key, asList);
                }
                catch (Exception e)
                {
                    throw new Exceptions.InvalidKeyException(GetFullPathString(null), key, e);
                }
                // Under a key policy the key becomes text, so the child's cache slot and path use
                // the key value rather than the type it was passed in.
                if ((_myPolicy != null) && (_myPolicy.HasAction<Policy.ChildKeyInsteadOfIndex>()))
                {
                    key = key.ToString();
                }
                return new Entity(this, key, data, _allPolicies, GetFullPathString(key));
            }

            throw new Exceptions.NoChildException();
        }

        /// <summary>
        /// Without a policy the key must be an int index; a string key fails the cast, and Get
        /// wraps that failure. With a policy the items are scanned in order and compared by text.
        /// Example: with Key "id" and items [{id:7},{id:9}], key "9" returns the second item. No
        /// match returns null, which becomes a child with null data.
        /// </summary>
        private object FindMatchingChild(object key, List<object> list)
        {
            var keyPolicy = _myPolicy?.GetAction<Policy.ChildKeyInsteadOfIndex>();
            var indexPolicy = _myPolicy?.GetAction<Policy.ChildIndexInsteadOfIndex>();
            if (keyPolicy == null && indexPolicy == null)
            {
                return list[(int)key];
            }
            for (int i = 0; i < list.Count; ++i)
            {
                if (keyPolicy != null && list[i] is Dictionary<string, object> asDictionary &&
                    asDictionary[keyPolicy.Key].ToString() == key.ToString())
                {
                    return asDictionary;
                }
                if (indexPolicy != null && list[i] is List<object> asList && asList[indexPolicy.Index].ToString() == key.ToString())
                {
                    return asList;
                }
            }
            return null;
        }

        /// <summary>
        /// Example: FullPathString "/items" and child key 3 give "/items/3". A null child returns
        /// this entity's own path.
        /// </summary>
        private string GetFullPathString(object childPath)
        {
            if (childPath == null)
            {
                return FullPathString;
            }
            return string.Format("{0}/{1}", FullPathString ?? string.Empty, childPath);
        }

        /// <summary>
        /// Scalars and null data have no children and report zero.
        /// </summary>
        public int ChildrenCount()
        {
            object data = _data;
            if (data is Dictionary<string, object> dict)
            {
                return dict.Count;
            }

            if (data is List<object> list)
            {
                return list.Count;
            }

            return 0;
        }

        /// <summary>
        /// Gives dictionary keys in enumeration order. For lists, it gives each item's identifying
        /// field or element under a key or index policy, with null for items of the wrong shape;
        /// otherwise it gives the indices 0 to Count-1. A key policy with an empty Key falls
        /// through to the index-policy check.
        /// </summary>
        public List<object> ChildrenKeys()
        {
            var keys = new List<object>();
            object data = _data;
            if (data is Dictionary<string, object> dict)
            {
                foreach (string key in dict.Keys)
                {
                    keys.Add(key);
                }
            }
            else if (data is List<object> list)
            {
                // check for policy, e.g. key is not index
                var keyPolicy = _myPolicy?.GetAction<Policy.ChildKeyInsteadOfIndex>();
                var indexPolicy = _myPolicy?.GetAction<Policy.ChildIndexInsteadOfIndex>();
                if ((keyPolicy != null) && (!string.IsNullOrEmpty(keyPolicy.Key)))
                {
                    for (int i = 0; i < list.Count; ++i)
                    {
                        var listItem = list[i] as Dictionary<string, object>;
                        keys.Add(listItem?[keyPolicy.Key]);
                    }
                }
                else if (indexPolicy != null)
                {
                    for (int i = 0; i < list.Count; ++i)
                    {
                        var listItem = list[i] as List<object>;
                        keys.Add(listItem?[indexPolicy.Index]);
                    }
                }
                else
                {
                    for (int i = 0; i < list.Count; ++i)
                    {
                        keys.Add(i);
                    }
                }
            }
            return keys;
        }

        public Entity this[object key] => Get(key);

        #endregion

        #region data manipulation

        /// <summary>
        /// Tries a dictionary, then a list, then any value; only the last attempt logs parse
        /// errors. Deserialize casts with "as", so "[1,2]" yields null for the dictionary attempt
        /// and succeeds as a list. Every attempt returns null both on bad text and on the literal
        /// null, so the text is checked: null text goes on to Update(null), and other text is
        /// dropped without any update.
        /// </summary>
        public void Update(string json)
        {
            object data = Json.Deserialize<Dictionary<string, object>>(json, false);
            data = data ?? Json.Deserialize<List<object>>(json, false);
            data = data ?? Json.Deserialize<object>(json);
            if (data == null && json?.Trim() != "null")
            {
                return;
            }

            Update(data);
        }

        /// <summary>
        /// Re-keys list data under a policy. With Key "id", [{"id":7,...},{"id":9,...}] becomes
        /// {"7":..., "9":...}. Items of the wrong shape are logged and left out, and a repeated
        /// identifier keeps the later item. The key policy is checked before the index policy.
        /// </summary>
        private object ConvertData(object data)
        {
            var keyPolicy = _myPolicy?.GetAction<Policy.ChildKeyInsteadOfIndex>();
            if ((keyPolicy != null) && (data is List<object>))
            {
                var asList = (List<object>)data;
                var dict = new Dictionary<string, object>();
                for (int i = 0; i < asList.Count; ++i)
                {
                    if (asList[i] is Dictionary<string, object>)
                    {
                        var child = (Dictionary<string, object>)asList[i];
                        var key = child[keyPolicy.Key].ToString();
                        dict[key] = child;
                    }
                    else
                    {
                        Log.Exception(new Exception("child in updated list is not dictionary: " + FullPathString));
                    }
                }
                return dict;
            }

            var indexPolicy = _myPolicy?.GetAction<Policy.ChildIndexInsteadOfIndex>();
            if (indexPolicy != null && data is List<object> list)
            {
                var asDict = new Dictionary<string, object>();
                for (int i = 0; i < list.Count; ++i)
                {
                    if (list[i] is List<object> child)
                    {
                        var key = child[indexPolicy.Index].ToString();
                        asDict[key] = child;
                    }
                    else
                    {
                        Log.Exception(new Exception("child in updated list is not dictionary: " + FullPathString));
                    }
                }

                return asDict;
            }

            return data;
        }

        /// <summary>
        /// Applies new data to this subtree. Dictionaries merge into the existing data, while lists
        /// and scalars replace it. ExecuteOnUpdate runs afterwards, then the ExecuteOnCreate
        /// callbacks run for new keys, or for this entity itself when a scalar was set.
        /// </summary>
        public void Update(object updatedData)
        {
            // A non-root invalid entity and the Invalid sentinel refuse updates. A root, whose
            // Path is null, may be revalidated here.
            if (!IsValid && (Path != null || ReferenceEquals(this, Invalid))) // not for root!
            {
                Log.Action(this, EntityActionType.Update, "NOT VALID");
                return;
            }

            // Conversion happens first so the emptiness check and the container handling see the
            // re-keyed data.
            updatedData = ConvertData(updatedData);

            if (IsDataConsideredEmpty(updatedData))
            {
                if (_myPolicy != null && _myPolicy.HasAction<Policy.DisableUpdateWithEmptyData>())
                {
                    Log.Action(this, EntityActionType.Update, "NEGLECTING - empty data");
                    return;
                }
            }

            IsValid = true;

            Log.Action(this, EntityActionType.Update);

            // A switch between list and dictionary is only logged, and the update still proceeds.
            if (_data is Dictionary<string, object> && updatedData is List<object> ||
                _data is List<object> && updatedData is Dictionary<string, object>)
            {
                // handled incorrectly with update dictionaries and lists - both types are accepted
                Log.Exception(new Exception(string.Format("Different container on data update.\nPath:{0}\n" +
                    "Current type: \"{1}\"\nNew type: \"{2}\"", FullPathString, _data?.GetType(),
                    updatedData.GetType())));
            }

            // if new data is list, we take it without any further comparisson
            List<string> keysCreated = new List<string>();
            bool updatedValue = false;
            {
                var updatedList = updatedData as List<object>;
                if (updatedList != null)
                {
                    // Lists are not compared item by item. Every cached child is invalidated, so
                    // handles to elements resolve again against the new list.
                    RemoveAllChildren();
                    _data = updatedList;
                }
                else
                {
                    var updatedDict = updatedData as Dictionary<string, object>;
                    if (updatedDict != null)
                    {
                        // Non-dictionary data is replaced by an empty dictionary. Keys missing
                        // from the update are kept, so a merge never removes keys. Example:
                        // {a:1,b:2} updated with {b:3,c:4} keeps a, updates b through its child
                        // entity and stores c as new.
                        var currDictionary = _data as Dictionary<string, object> ?? new Dictionary<string, object>();
                        _data = currDictionary;
                        foreach (KeyValuePair<string, object> kvp in updatedDict)
                        {
                            if (currDictionary.ContainsKey(kvp.Key))
                            {
                                // Recursing through the child entity keeps its identity and cached
                                // handles, and lets nested dictionaries merge the same way.
                                Get(kvp.Key).Update(kvp.Value);
                            }
                            else
                            {
                                currDictionary[kvp.Key] = kvp.Value;
                                keysCreated.Add(kvp.Key);
                            }
                        }
                    }
                    else
                    {
                        // Scalars and null replace the data outright, and the old converted value
                        // is dropped so Value<T> converts again.
                        _data = updatedData;
                        _cachedValue = null;
                        updatedValue = true;
                    }
                }
            }
            // GetAction matches the exact type, so the ExecuteOnInvalidate and ExecuteOnCreate
            // subclasses are not run here.
            _myPolicy?.GetAction<Policy.ExecuteOnUpdate>()?.ExecuteAction?.Invoke(this);

            if (updatedValue)
            {
                // A scalar update counts as this entity being created, so its own ExecuteOnCreate
                // runs. A list replacement records no created keys and fires only ExecuteOnUpdate.
                ExecuteOnCreateChild(null);
                return;
            }

            for (int i = 0; i < keysCreated.Count; i++)
            {
                ExecuteOnCreateChild(keysCreated[i]);
            }
        }

        /// <summary>
        /// With a key, it fetches the child (creating it if needed) and runs the ExecuteOnCreate
        /// found at the child's path. A null key runs this entity's own ExecuteOnCreate. If any
        /// descendant path under childPath has that action, every child of the target is visited
        /// with a null key, so the subtree's callbacks run from parent down. Without a policy
        /// registry nothing runs.
        /// </summary>
        public void ExecuteOnCreateChild(object childKey)
        {
            string childPath = GetFullPathString(childKey);
            if (_allPolicies == null)
            {
                return;
            }
            Entity theChild = childKey != null ? Get(childKey) : null;
            if (theChild != null)
            {
                var policy = _allPolicies.GetPolicy(childPath);
                policy?.GetAction<Policy.ExecuteOnCreate>()?.ExecuteAction?.Invoke(theChild);
            }
            else
            {
                _myPolicy?.GetAction<Policy.ExecuteOnCreate>()?.ExecuteAction?.Invoke(this);
            }
            if (!_allPolicies.HasPolicyInChildren<Policy.ExecuteOnCreate>(childPath))
            {
                return;
            }
            Entity parent = theChild ?? this;
            List<object> theChildKeys = parent.ChildrenKeys();
            if (theChildKeys != null)
            {
                for (int i = 0; i < theChildKeys.Count; i++)
                {
                    theChild = parent.Get(theChildKeys[i]);
                    theChild?.ExecuteOnCreateChild(null);
                }
            }
        }

        public void RemoveSelf()
        {
            // Passing true also removes this entity from its parent's cache and data.
            Invalidate(true);
        }

        public void RemoveChild(object key)
        {
            // Get may create the child just to remove it, and it throws if the key is missing.
            Get(key).Invalidate(true);
        }

        /// <summary>
        /// Children are invalidated with false so that they do not remove themselves from _cache
        /// while this loop enumerates it. Uncached children are dropped along with _data without
        /// any callback.
        /// </summary>
        private void RemoveAllChildren()
        {
            foreach (KeyValuePair<string, Entity> child in _cache)
            {
                child.Value.Invalidate(false);
            }

            _cache.Clear();
            _cachedValue = null;
            _data = null;
        }

        /// <summary>
        /// Order matters: the entity is marked invalid and detached from its parent before its
        /// subtree is cleared. The ExecuteOnInvalidate callback runs last and so sees an invalid
        /// entity with no data.
        /// </summary>
        private void Invalidate(bool removeFromParentCache)
        {
            Log.Action(this, EntityActionType.Invalidate, removeFromParentCache);
            IsValid = false;
            if (removeFromParentCache)
            {
                _parent?.DeleteChildData(Path);
            }
            RemoveAllChildren();
            _myPolicy?.GetAction<Policy.ExecuteOnInvalidate>()?.ExecuteAction?.Invoke(this);
        }

        #endregion

        /// <summary>
        /// Tries to cast data to specific type T, otherwise throws an exception
        /// </summary>
        /// <typeparam name="T">Type to cast data to</typeparam>
        /// <returns>Cast data as T</returns>
        public T Value<T>()
        {
            // Invalid entities and null data give default(T) without any conversion.
            if (!IsValid)
            {
                return default(T);
            }

            if (_data == null)
            {
                return default(T);
            }

            // The cache is reused only while it already holds a T, so asking for a different type
            // converts again and overwrites it. A failed conversion to a value type stores its
            // default (for int, 0), which passes this test, so the next call returns 0 without
            // retrying.
            if (!(_cachedValue is T))
            {
                _cachedValue = Converter.ConvertToObject<T>(_data);
            }

            return (T)_cachedValue;
        }

        /// <summary>
        /// Unlike Value&lt;T&gt;, this reports invalid entities and null data with false. Once past
        /// those checks it returns true even if conversion fell back to default.
        /// </summary>
        public bool TryGetValue<T>(out T result)
        {
            if (!IsValid)
            {
                result = default(T);
                return false;
            }

            if (_data == null)
            {
                result = default(T);
                return false;
            }

            Log.Action(this, EntityActionType.CacheValue);

            result = Value<T>();
            return true;
        }

        public Type ValueType()
        {
            // Null when the entity is invalid or its data is null.
            return IsValid ? _data?.GetType() : null;
        }

        /// <summary>
        /// Only null, an empty list or an empty dictionary counts as empty; an empty string or zero
        /// does not.
        /// </summary>
        private static bool IsDataConsideredEmpty(object data)
        {
            if (data == null)
                return true;
            if (data is List<object> dataList && dataList.Count == 0)
                return true;
            if (data is Dictionary<string, object> dataDict && dataDict.Count == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Debug dump function.
        /// </summary>
        /// <returns>Children as string, easy readable</returns>
        public override string ToString()
        {
            return ToString(false);
        }

        /// <summary>
        /// Each child is read through Get, so dumping creates and caches child entities as a side
        /// effect. A child that cannot be fetched shows the exception message in place of its type.
        /// </summary>
        public string ToString(bool showTypes)
        {
            var valueBuilder = new StringBuilder();
            string typeString;
            object theData = _data;
            if (theData == null)
            {
                valueBuilder.Append("null");
            }
            else if (theData is Dictionary<string, object> dict)
            {
                valueBuilder.Append(string.Format("dict (count:{0})", dict.Count));
                foreach (KeyValuePair<string, object> pair in dict)
                {
                    string typeStr;
                    object childData = null;
                    try
                    {
                        Entity child = Get(pair.Key);
                        typeStr = child?.DataType.ToString() ?? "null";
                        childData = child?._data;
                    }
                    catch (Exception e)
                    {
                        typeStr = e.Message;
                    }
                    typeString = showTypes ? string.Format("({0}) ", typeStr) : string.Empty;
                    valueBuilder.Append(string.Format("\n  {0} : {1}{2}", pair.Key, typeString, childData));
                }
            }
            else if (theData is List<object> list)
            {
                valueBuilder.Append(string.Format("list (count:{0})", list.Count));
                for (int i = 0; i < list.Count; i++)
                {
                    string typeStr;
                    object childData = null;
                    try
                    {
                        Entity child = Get(i);
                        typeStr = child?.DataType.ToString() ?? "null";
                        childData = child?._data;
                    }
                    catch (Exception e)
                    {
                        typeStr = e.Message;
                        object childRawData = null;
                        try
                        {
                            childRawData = list[i];
                        }
                        finally
                        {
                            valueBuilder.Append(string.Format("\n exception getting child, raw data:" +
                                "\ntype: {0}\ncount: {1}\nentry: {2}", list, list.Count, childRawData));
                        }
                    }
                    typeString = showTypes ? string.Format("({0}) ", typeStr) : string.Empty;
                    valueBuilder.Append(string.Format("\n  {0} : {1}{2}", i, typeString, childData));
                }
            }
            else
            {
                // it should be a single entry
                typeString = showTypes ? string.Format("({0}) ", _data.GetType()) : string.Empty;
                valueBuilder.Append(string.Format("{0}{1}", typeString, _data));
            }
            // The root has a null Path, so its line starts directly with "(id:".
            return string.Format("{0} (id:{1}): {2}", Path, UniqueID, valueBuilder);
        }
    }

    public class Json
    {
        /// <summary>
        /// Returns null both on a parse error and when the parsed shape is not T, for example an
        /// array requested as a dictionary. Parse errors are logged only when logError is true.
        /// </summary>
        public static T Deserialize<T>(string json, bool logError = true) where T : class
        {
            try
            {
                JToken jToken = JToken.Parse(json);
                return ToObject(jToken) as T;
            }
            catch (Exception e)
            {
                if (logError)
                {
                    Log.Exception(e);
                }
                return null;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when serialization fails.
        /// </summary>
        public static string Serialize(object value, bool format = false)
        {
            try
            {
                return JsonConvert.SerializeObject(value, format ? Formatting.Indented : Formatting.None);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the plain containers Entity expects, recursively: JSON objects become
        /// Dictionary&lt;string, object&gt; and arrays become List&lt;object&gt;.
        /// </summary>
        private static object ToObject(JToken token)
        {
            JTokenType tokenType = token.Type;
            switch (tokenType)
            {
                case JTokenType.Object:
                    var innerDict = new Dictionary<string, object>();
                    foreach (JProperty child in token.Children<JProperty>())
                    {
                        innerDict.Add(child.Name, ToObject(child.Value));
                    }
                    return innerDict;
                case JTokenType.Array:
                    var innerList = new List<object>();
                    foreach (JToken child in token)
                    {
                        innerList.Add(ToObject(child));
                    }
                    return innerList;
            }
            // Every other token is a JValue, and its Value is the primitive value itself, such as
            // a long for an integer, a double for a fractional number, a string, a bool or null.
            var jValue = (JValue)token;
            return jValue.Value;
        }
    }
}
