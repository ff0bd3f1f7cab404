// Stand-in for Windows Media Center (not the real product): the guide's object store, kept in memory.
namespace Microsoft.MediaCenter.Store
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    public delegate void UpdateDelegate();

    public class ObjectStore
    {
        private readonly List<StoredObject> m_objects = new List<StoredObject>();
        private readonly Dictionary<long, StoredObject> m_objectsById = new Dictionary<long, StoredObject>();
        private long m_nextId = 1;

        /// Gives the object a unique id, then stores what its collections hold.
        public void Add(StoredObject storedObject)
        {
            if (storedObject.ObjectStore != null)
            {
                return;
            }

            storedObject.ObjectStore = this;
            storedObject.Id = m_nextId++;
            m_objects.Add(storedObject);
            m_objectsById[storedObject.Id] = storedObject;
            storedObject.StoreCollections();
        }

        public StoredObject this[long id]
        {
            get { return m_objectsById[id]; }
        }

        internal List<T> OfType<T>()
        {
            return m_objects.OfType<T>().ToList();
        }
    }

    public class StoredObject
    {
        private readonly List<Action<ObjectStore>> m_collections = new List<Action<ObjectStore>>();

        public long Id { get; internal set; }

        public ObjectStore ObjectStore { get; internal set; }

        public Provider Provider { get; set; }

        /// Writes the object back to the store; kept in memory, it is always up to date.
        public void Update()
        {
        }

        public void Update(UpdateDelegate update)
        {
            update();
            Update();
        }

        /// Reads the object again from the store; kept in memory, it is always up to date.
        public void Refresh(bool refreshCollections)
        {
        }

        protected StoredList<T> NewList<T>() where T : StoredObject
        {
            StoredList<T> list = new StoredList<T>(this);
            m_collections.Add(list.StoreItems);
            return list;
        }

        internal void StoreCollections()
        {
            foreach (Action<ObjectStore> storeItems in m_collections)
            {
                storeItems(ObjectStore);
            }
        }
    }

    /// A collection property of a stored object: what is added to it is stored with its owner.
    public class StoredList<T> : IEnumerable<T> where T : StoredObject
    {
        private readonly List<T> m_items = new List<T>();
        private readonly StoredObject m_owner;

        internal StoredList(StoredObject owner)
        {
            m_owner = owner;
        }

        public T First
        {
            get { return m_items.Count > 0 ? m_items[0] : null; }
        }

        public void Add(T item)
        {
            if (m_owner.ObjectStore != null)
            {
                m_owner.ObjectStore.Add(item);
            }
            m_items.Add(item);
        }

        public void Clear()
        {
            m_items.Clear();
        }

        public bool Contains(T item)
        {
            return m_items.Contains(item);
        }

        public void RemoveAllMatching(T item)
        {
            m_items.RemoveAll(i => i == item);
        }

        internal void StoreItems(ObjectStore store)
        {
            foreach (T item in m_items)
            {
                store.Add(item);
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return m_items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// The stored objects of one type, in the order they were stored.
    public class StoredObjects : IEnumerable
    {
        private readonly IList m_objects;

        protected StoredObjects(IList objects)
        {
            m_objects = objects;
        }

        /// The objects whose property of that name (any case) holds the value.
        public StoredObjects WhereFieldIs(string fieldName, object value)
        {
            List<object> matching = new List<object>();
            foreach (object storedObject in m_objects)
            {
                PropertyInfo property = storedObject.GetType().GetProperty(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                if (property != null && object.Equals(property.GetValue(storedObject, null), value))
                {
                    matching.Add(storedObject);
                }
            }
            return new StoredObjects(matching);
        }

        public IEnumerator GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }
    }

    public class StoredObjects<T> : StoredObjects, IEnumerable<T> where T : StoredObject
    {
        public StoredObjects(ObjectStore store) : base(store.OfType<T>())
        {
        }

        public T First
        {
            get { return this.FirstOrDefault(); }
        }

        public new IEnumerator<T> GetEnumerator()
        {
            IEnumerator objects = base.GetEnumerator();
            while (objects.MoveNext())
            {
                yield return (T)objects.Current;
            }
        }
    }

    public class Provider : StoredObject
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Copyright { get; set; }
        public string PasswordHash { get; set; }
    }

    public class Providers : StoredObjects<Provider>
    {
        public Providers(ObjectStore store) : base(store)
        {
        }
    }
}

namespace Microsoft.MediaCenter.Store.MXF
{
    using System;
    using System.Reflection;
    using System.Xml;

    public static class MxfExporter
    {
        /// Writes every stored object as an element named after its type, its plain properties as attributes
        /// and, when asked, the ids of the stored objects that it refers to. The caller flushes and closes the writer.
        public static void Export(ObjectStore store, XmlWriter writer, bool writeReferences)
        {
            writer.WriteStartElement("MXF");
            foreach (StoredObject storedObject in store.OfType<StoredObject>())
            {
                writer.WriteStartElement(storedObject.GetType().Name);
                foreach (PropertyInfo property in storedObject.GetType().GetProperties())
                {
                    Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    object value = property.GetIndexParameters().Length == 0 ? property.GetValue(storedObject, null) : null;
                    if (value != null && (type.IsPrimitive || type.IsEnum || type == typeof(string)))
                    {
                        writer.WriteAttributeString(property.Name, value.ToString());
                    }
                    else if (writeReferences && value is StoredObject)
                    {
                        writer.WriteAttributeString(property.Name, ((StoredObject)value).Id.ToString("X"));
                    }
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }
}
