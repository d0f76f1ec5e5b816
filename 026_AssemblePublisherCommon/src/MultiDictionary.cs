/*
 * Maps each key to a collection of values, so one key can hold many values, while exposing the
 * standard dictionary interfaces over the flattened key/value pairs. An inner dictionary, either
 * hash-based or sorted by key, holds one value collection per key. A factory fixed at construction
 * decides whether those collections are lists that keep duplicates or hash sets that drop them. A
 * running count holds the total number of values across all keys, and the mutating methods adjust
 * it from the size change of the collection they touch. The key and value views and the per-key
 * wrapper read the inner data live rather than holding their own copy.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Assemble.Publisher.Common
{
    /// <summary>
    /// Enumeration follows the inner dictionary's key order and then each key's collection order,
    /// so a sorted instance yields pairs grouped by ascending key.
    /// </summary>
    [Serializable]
    public sealed class MultiDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IDictionary
    {
        #region ICollectionFactory
        /// <summary>
        /// Builds List-backed value collections, which keep duplicate values and insertion order;
        /// it has no state, so one shared Default instance serves every list-storage constructor.
        /// </summary>
        [Serializable]
        private sealed class ListFactory<T> : ICollectionFactory<T>
        {
            public static readonly ListFactory<T> Default = new ListFactory<T>();
            private ListFactory() {}
            public ICollection<T> CreateCollection(params T[] values)
            {
                return new List<T>(values);
            }

            public ICollection<T> CreateCollection(IEnumerable<T> collection)
            {
                return new List<T>(collection);
            }
        }

        /// <summary>
        /// Builds HashSet-backed value collections that use the given value comparer, so adding a
        /// value equal to one already under the key leaves the set unchanged; Add relies on that by
        /// measuring the size change.
        /// </summary>
        [Serializable]
        private sealed class SetFactory<T> : ICollectionFactory<T>
        {
            private readonly IEqualityComparer<T> comparer;
            public SetFactory(IEqualityComparer<T> comparer)
            {
                this.comparer = comparer;
            }
            public ICollection<T> CreateCollection(params T[] values)
            {
                return new HashSet<T>(values, comparer);
            }

            public ICollection<T> CreateCollection(IEnumerable<T> collection)
            {
                return new HashSet<T>(collection, comparer);
            }
        }

        /// <summary>
        /// The params overload builds a collection from a single new value (Add, single-value
        /// indexer set); the IEnumerable overload copies a whole sequence (collection indexer set).
        /// </summary>
        private interface ICollectionFactory<T>
        {
            ICollection<T> CreateCollection(params T[] values);
            ICollection<T> CreateCollection(IEnumerable<T> collection);
        }
        #endregion

        #region Key and Values Collections
        /// <summary>
        /// Read-only live view of the inner dictionary's keys: it stores only the owner, so it
        /// reflects later additions and removals, and its mutators throw NotSupportedException.
        /// </summary>
        [Serializable]
        public sealed class KeyCollection : ICollection<TKey>, ICollection
        {
            private readonly MultiDictionary<TKey, TValue> dictionary;

            internal KeyCollection(MultiDictionary<TKey, TValue> dictionary)
            {
                this.dictionary = dictionary;
            }

            #region ICollection<TKey> Members
            public void Add(TKey item)
            {
                throw new NotSupportedException();
            }

            public void Clear()
            {
                throw new NotSupportedException();
            }

            public bool Contains(TKey item)
            {
                if (item == null) throw new ArgumentNullException("item");
                return dictionary.dictionary.ContainsKey(item);
            }

            public void CopyTo(TKey[] array, int index)
            {
                dictionary.dictionary.Keys.CopyTo(array, index);
            }

            /// <summary>
            /// Counts distinct keys, not values: a key holding three values counts once here but
            /// three times in the owner's Count.
            /// </summary>
            public int Count { get { return dictionary.dictionary.Count;} }
            public bool IsReadOnly { get { return true; } }

            public bool Remove(TKey item)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Keys come in the inner dictionary's order, which is ascending for sorted instances.
            /// </summary>
            public IEnumerator<TKey> GetEnumerator()
            {
                return dictionary.dictionary.Keys.GetEnumerator();
            }

            #endregion

            #region IEnumerable Members
            IEnumerator IEnumerable.GetEnumerator()
            {
                return dictionary.dictionary.Keys.GetEnumerator();
            }

            #endregion
            #region ICollection Members
            /// <summary>
            /// The index must lie inside the array and leave room for Count keys; e.g. Length 5,
            /// index 3 and 3 keys gives 2 &lt; 3, so ArgumentException. SetValue throws
            /// InvalidCastException when a key does not fit the array's element type.
            /// </summary>
            void ICollection.CopyTo(Array array, int index)
            {
                if (array == null) throw new ArgumentNullException();
                if (index < 0 || index >= array.Length) throw new ArgumentOutOfRangeException();
                if (array.Length - index < Count) throw new ArgumentException();
                foreach (TKey key in dictionary.dictionary.Keys)
                    array.SetValue(key, index++);
            }

            int ICollection.Count { get { return dictionary.dictionary.Keys.Count; } }
            bool ICollection.IsSynchronized { get { return false; } }
            object ICollection.SyncRoot { get { return ((ICollection)dictionary.dictionary).SyncRoot; } }

            #endregion
        }

        /// <summary>
        /// Flattened live view of all values under all keys, taken key by key; equal values under
        /// different keys, or repeated under one key with list storage, each appear separately,
        /// which matches the owner's count.
        /// </summary>
        [Serializable]
        public sealed class ValueCollection : ICollection<TValue>, ICollection
        {
            private readonly MultiDictionary<TKey, TValue> dictionary;

            internal ValueCollection(MultiDictionary<TKey, TValue> dictionary)
            {
                this.dictionary = dictionary;
            }

            #region ICollection<TValue> Members
            void ICollection<TValue>.Add(TValue item)
            {
                throw new NotSupportedException();
            }

            void ICollection<TValue>.Clear()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Linear scan that asks each key's collection in turn, so the cost grows with the
            /// number of keys.
            /// </summary>
            public bool Contains(TValue item)
            {
                foreach (ICollection<TValue> collection in dictionary.dictionary.Values)
                    if (collection.Contains(item)) return true;
                return false;
            }

            /// <summary>
            /// Needs room for the total value count, not the key count; e.g. keys holding [1,2] and
            /// [3] write 1, 2, 3 from index onward in key order.
            /// </summary>
            public void CopyTo(TValue[] array, int index)
            {
                if (array == null) throw new ArgumentNullException();
                if (index < 0 || index >= array.Length) throw new ArgumentOutOfRangeException();
                if (array.Length - index < dictionary.count) throw new ArgumentException();
                foreach (ICollection<TValue> collection in dictionary.dictionary.Values)
                    foreach (TValue value in collection)
                        array[index++] = value;
            }

            /// <summary>
            /// Reads the owner's running total, so no collection sizes are summed here.
            /// </summary>
            public int Count { get { return dictionary.count; } }
            bool ICollection<TValue>.IsReadOnly { get { return true; } }

            bool ICollection<TValue>.Remove(TValue item)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// An iterator block, so values are fetched lazily and reflect the owner's state at
            /// each step rather than a snapshot.
            /// </summary>
            public IEnumerator<TValue> GetEnumerator()
            {
                foreach (ICollection<TValue> collection in dictionary.dictionary.Values)
                    foreach (TValue value in collection)
                        yield return value;
            }

            #endregion
            
            #region IEnumerable Members
            IEnumerator IEnumerable.GetEnumerator()
            {
                foreach (ICollection<TValue> collection in dictionary.dictionary.Values)
                    foreach (TValue value in collection)
                        yield return value;
            }

            #endregion
            #region ICollection Members
            /// <summary>
            /// Enumerates through the owner's Values property, which is this same view, and writes
            /// with SetValue so any compatible array element type is accepted.
            /// </summary>
            void ICollection.CopyTo(Array array, int index)
            {
                if (array == null) throw new ArgumentNullException();
                if (index < 0 || index >= array.Length) throw new ArgumentOutOfRangeException();
                if (array.Length - index < Count) throw new ArgumentException();
                foreach(TValue value in dictionary.Values)
                    array.SetValue(value, index++);
            }

            int ICollection.Count { get { return Count; } }
            bool ICollection.IsSynchronized { get { return false; } }
            object ICollection.SyncRoot { get { return ((ICollection)dictionary.dictionary).SyncRoot; } }

            #endregion
        }

        /// <summary>
        /// Read-only wrapper handed out for one key's values. It keeps a reference to that key's
        /// live collection, so later adds through the owner show through, while a collection
        /// replaced or removed from the owner stays visible here with its last contents.
        /// </summary>
        [Serializable]
        private sealed class KeyValueCollection : ICollection<TValue>
        {
            private readonly ICollection<TValue> collection;

            public KeyValueCollection(ICollection<TValue> collection)
            {
                this.collection = collection;
            }

            public void Add(TValue item)
            {
                throw new NotSupportedException();
            }

            public void Clear()
            {
                throw new NotSupportedException();
            }

            public bool Contains(TValue item)
            {
                return collection.Contains(item);
            }

            public void CopyTo(TValue[] array, int arrayIndex)
            {
                collection.CopyTo(array, arrayIndex);
            }

            public int Count { get { return collection.Count; } }
            public bool IsReadOnly { get { return true; } }

            public bool Remove(TValue item)
            {
                throw new NotSupportedException();
            }

            public IEnumerator<TValue> GetEnumerator()
            {
                return collection.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return collection.GetEnumerator();
            }
        }
        #endregion

        #region DictionaryEnumerator
        /// <summary>
        /// Adapts the generic pair enumerator to IDictionaryEnumerator by packing each pair into a
        /// DictionaryEntry; before the first MoveNext and after the last one, Entry holds the
        /// default key and value instead of throwing.
        /// </summary>
        private sealed class DictionaryEnumerator : IDictionaryEnumerator
        {
            private readonly IEnumerator<KeyValuePair<TKey, TValue>> enumerator;
            private DictionaryEntry current;

            public DictionaryEnumerator(MultiDictionary<TKey, TValue> dictionary)
            {
                this.enumerator = dictionary.GetEnumerator();
                this.current = new DictionaryEntry(default(TKey), default(TValue));
            }

            public DictionaryEntry Entry { get { return current; } }
            public object Key { get { return current.Key; } }
            public object Value { get { return current.Value; } }
            public object Current { get { return current; } }

            public bool MoveNext()
            {
                if (enumerator.MoveNext())
                {
                    KeyValuePair<TKey, TValue> pair = enumerator.Current;
                    current = new DictionaryEntry(pair.Key, pair.Value);
                    return true;
                }
                else
                {
                    current = new DictionaryEntry(default(TKey), default(TValue));
                    return false;
                }
            }

            public void Reset()
            {
                enumerator.Reset();
                current = new DictionaryEntry(default(TKey), default(TValue));
            }
        }
        #endregion

        // fields

        private readonly IDictionary<TKey, ICollection<TValue>> dictionary;
        /// <summary>
        /// Fixed at construction; it decides list or set storage for every key, and UniqueValues
        /// inspects its type.
        /// </summary>
        private readonly ICollectionFactory<TValue> collectionFactory;
        /// <summary>
        /// Created once per instance and returned by the Keys properties, so callers share one live
        /// view.
        /// </summary>
        private readonly KeyCollection keyCollection;
        private readonly ValueCollection valueCollection;
        /// <summary>
        /// Total number of values across all keys, not the number of keys; kept in step by the
        /// mutating methods so Count needs no traversal.
        /// </summary>
        private int count;

        // constructors

        public MultiDictionary()
        {
            // Unsorted keys with list storage, so duplicate values are allowed under a key.
            this.dictionary = new Dictionary<TKey, ICollection<TValue>>();
            this.collectionFactory = ListFactory<TValue>.Default;
            this.keyCollection = new KeyCollection(this);
            this.valueCollection = new ValueCollection(this);
        }
        /// <summary>
        /// sorted selects a SortedDictionary ordered by the default key comparer, otherwise a hash
        /// Dictionary; values are kept in lists either way.
        /// </summary>
        public MultiDictionary(bool sorted)
        {
            if (sorted)
                this.dictionary = new SortedDictionary<TKey, ICollection<TValue>>(Comparer<TKey>.Default);
            else
                this.dictionary = new Dictionary<TKey, ICollection<TValue>>(EqualityComparer<TKey>.Default);
            this.collectionFactory = ListFactory<TValue>.Default;
            this.keyCollection = new KeyCollection(this);
            this.valueCollection = new ValueCollection(this);
        }
        /// <summary>
        /// Reached through NewUnsorted; a null comparer falls back to the default equality
        /// comparer.
        /// </summary>
        private MultiDictionary(IEqualityComparer<TKey> keyComparer)
        {
            this.dictionary = new Dictionary<TKey, ICollection<TValue>>(keyComparer ?? EqualityComparer<TKey>.Default);
            this.collectionFactory = ListFactory<TValue>.Default;
            this.keyCollection = new KeyCollection(this);
            this.valueCollection = new ValueCollection(this);
        }
        /// <summary>
        /// Reached through NewSorted; a null comparer falls back to Comparer&lt;TKey&gt;.Default.
        /// </summary>
        private MultiDictionary(IComparer<TKey> keyComparer)
        {
            this.dictionary = new SortedDictionary<TKey, ICollection<TValue>>(keyComparer ?? Comparer<TKey>.Default);
            this.collectionFactory = ListFactory<TValue>.Default;
            this.keyCollection = new KeyCollection(this);
            this.valueCollection = new ValueCollection(this);
        }
        /// <summary>
        /// Always uses set storage: values equal under valueComparer, or under the default comparer
        /// when it is null, are stored once per key.
        /// </summary>
        public MultiDictionary(bool sorted, IEqualityComparer<TValue> valueComparer)
        {
            if (sorted)
                this.dictionary = new SortedDictionary<TKey, ICollection<TValue>>(Comparer<TKey>.Default);
            else
                this.dictionary = new Dictionary<TKey, ICollection<TValue>>(EqualityComparer<TKey>.Default);
            this.collectionFactory = new SetFactory<TValue>(valueComparer ?? EqualityComparer<TValue>.Default);
            this.keyCollection = new KeyCollection(this);
            this.valueCollection = new ValueCollection(this);
        }
        private MultiDictionary(IEqualityComparer<TKey> keyComparer, IEqualityComparer<TValue> valueComparer)
        {
            this.dictionary = new Dictionary<TKey, ICollection<TValue>>(keyComparer ?? EqualityComparer<TKey>.Default);
            this.collectionFactory = new SetFactory<TValue>(valueComparer ?? EqualityComparer<TValue>.Default);
            this.keyCollection = new KeyCollection(this);
            this.valueCollection = new ValueCollection(this);
        }
        private MultiDictionary(IComparer<TKey> keyComparer, IEqualityComparer<TValue> valueComparer)
        {
            this.dictionary = new SortedDictionary<TKey, ICollection<TValue>>(keyComparer ?? Comparer<TKey>.Default);
            this.collectionFactory = new SetFactory<TValue>(valueComparer ?? EqualityComparer<TValue>.Default);
            this.keyCollection = new KeyCollection(this);
            this.valueCollection = new ValueCollection(this);
        }


		/// <summary>
		/// The NewSorted and NewUnsorted methods select list storage, and the WithUniqueValues
		/// methods select set storage; the name picks the private constructor, which overloads on
		/// comparer types alone could not express as clearly.
		/// </summary>
		public static MultiDictionary<TKey, TValue> NewSorted()
		{
			return new MultiDictionary<TKey, TValue>(Comparer<TKey>.Default);
		}
		public static MultiDictionary<TKey, TValue> NewSorted(IComparer<TKey> keyComparer)
		{
			return new MultiDictionary<TKey, TValue>(keyComparer);
		}
		public static MultiDictionary<TKey, TValue> NewSortedWithUniqueValues()
		{
			return new MultiDictionary<TKey, TValue>(Comparer<TKey>.Default, EqualityComparer<TValue>.Default);
		}
		public static MultiDictionary<TKey, TValue> NewSortedWithUniqueValues(IEqualityComparer<TValue> valueComparer)
		{
			return new MultiDictionary<TKey, TValue>(Comparer<TKey>.Default, valueComparer);
		}
		public static MultiDictionary<TKey, TValue> NewSortedWithUniqueValues(IComparer<TKey> keyComparer, IEqualityComparer<TValue> valueComparer)
		{
			return new MultiDictionary<TKey, TValue>(keyComparer, valueComparer);
		}
		public static MultiDictionary<TKey, TValue> NewUnsorted()
		{
			return new MultiDictionary<TKey, TValue>();
		}
        public static MultiDictionary<TKey, TValue> NewUnsorted(IEqualityComparer<TKey> keyComparer)
		{
			return new MultiDictionary<TKey, TValue>(keyComparer);
		}
		public static MultiDictionary<TKey, TValue> NewUnsortedWithUniqueValues()
		{
			return new MultiDictionary<TKey, TValue>(EqualityComparer<TKey>.Default, EqualityComparer<TValue>.Default);
		}
		public static MultiDictionary<TKey, TValue> NewUnsortedWithUniqueValues(IEqualityComparer<TKey> keyComparer)
		{
			return new MultiDictionary<TKey, TValue>(keyComparer, EqualityComparer<TValue>.Default);
		}
		public static MultiDictionary<TKey, TValue> NewUnsortedWithUniqueValues(IEqualityComparer<TValue> valueComparer)
		{
			return new MultiDictionary<TKey, TValue>(EqualityComparer<TKey>.Default, valueComparer);
		}
		public static MultiDictionary<TKey, TValue> NewUnsortedWithUniqueValues(IEqualityComparer<TKey> keyComparer, IEqualityComparer<TValue> valueComparer)
		{
			return new MultiDictionary<TKey, TValue>(keyComparer, valueComparer);
		}

        // methods

        public void Add(TKey key, TValue value)
        {
            if(key == null) throw new ArgumentNullException("key");

            ICollection<TValue> valueCollection;
            if(dictionary.TryGetValue(key, out valueCollection))
            {
                // Count grows by the collection's actual size change: with set storage, adding a
                // value already present leaves the size unchanged, so count grows by 0; with lists
                // it grows by 1.
                int oldCount = valueCollection.Count;
                valueCollection.Add(value);
                count += (valueCollection.Count - oldCount);
            }
            else
            {
                // A new key gets a fresh one-element collection from the factory, so a key added
                // here never starts empty.
                dictionary.Add(key, collectionFactory.CreateCollection(value));
                count++;
            }
        }

        public bool ContainsKey(TKey key)
        {
            if(key == null) throw new ArgumentNullException("key");

            return dictionary.ContainsKey(key);
        }

        ICollection<TKey> IDictionary<TKey, TValue>.Keys { get { return keyCollection; } }

        public bool Remove(TKey key)
        {
            if(key == null) throw new ArgumentNullException("key");

            ICollection<TValue> valueCollection;
            // Drops the key with all its values and lowers count by how many it held; e.g. a key
            // holding [1,2,3] lowers Count by 3.
            if(dictionary.TryGetValue(key, out valueCollection))
            {
                dictionary.Remove(key);
                count -= valueCollection.Count;
                return true;
            }
            
            return false;
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            ICollection<TValue> valueCollection;
            if(dictionary.TryGetValue(key, out valueCollection))
            {
                if(key == null) throw new ArgumentNullException("key");

                // Only the first value in the collection's enumeration order is returned:
                // insertion order for list storage, no defined order for set storage; the key's
                // other values are not reported.
                foreach (TValue item in valueCollection)
                {
                    value = item;
                    return true;
                }
            }
            
            value = default(TValue);
            return false;
        }

        ICollection<TValue> IDictionary<TKey, TValue>.Values { get { return valueCollection; } }

        TValue IDictionary<TKey, TValue>.this[TKey key]
        {
            get
            {
                if(key == null) throw new ArgumentNullException("key");

                ICollection<TValue> valueCollection;
                // Returns the first value, as TryGetValue does; a key that is present but holds no
                // values also ends in KeyNotFoundException.
                if(dictionary.TryGetValue(key, out valueCollection))
                    foreach (TValue value in valueCollection)
                        return value;
                
                throw new KeyNotFoundException();
            }
            set
            {
                if(key == null) throw new ArgumentNullException("key");

                ICollection<TValue> valueCollection;
                // Replaces all of the key's values with this single value, so count drops by the
                // old size and rises by one; e.g. [1,2,3] replaced by 9 leaves that key
                // contributing 1 instead of 3.
                if(dictionary.TryGetValue(key, out valueCollection))
                    count -= valueCollection.Count;
                dictionary[key] = collectionFactory.CreateCollection(value);
                count++;
            }
        }

        /// <summary>
        /// Same as Add(key, value), but a null key raises ArgumentException instead of
        /// ArgumentNullException.
        /// </summary>
        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
        {
            if(item.Key == null) throw new ArgumentException();
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            dictionary.Clear();
            // The per-key collections go away with the inner dictionary, so resetting count to 0
            // keeps it in step.
            count = 0;
        }

        /// <summary>
        /// True only when the key exists and its collection holds the value, compared by the value
        /// comparer for sets and by default equality for lists.
        /// </summary>
        bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
        {
            if(item.Key == null) throw new ArgumentException();
            ICollection<TValue> valueCollection;
			return dictionary.TryGetValue(item.Key, out valueCollection) &&
                valueCollection.Contains(item.Value);
        }

        /// <summary>
        /// Writes one pair per stored value, so the array needs room for count entries, not the
        /// number of keys; e.g. a→[1,2], b→[3] writes (a,1), (a,2), (b,3).
        /// </summary>
        void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int index)
        {
            if (array == null) throw new ArgumentNullException();
            if (index < 0 || index >= array.Length) throw new ArgumentOutOfRangeException();
            if (array.Length - index < count) throw new ArgumentException();
            foreach (KeyValuePair<TKey, ICollection<TValue>> pair in dictionary)
                foreach (TValue value in pair.Value)
                    array[index++] = new KeyValuePair<TKey, TValue>(pair.Key, value);
        }

        public int Count { get { return count; } }
        bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly { get { return false; } }

        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
        {
            if(item.Key == null) throw new ArgumentNullException("item");

            ICollection<TValue> valueCollection;
			// As in Remove(key, value) below, a key whose last value is removed is dropped, so
			// no key is left with an empty collection.
			if (dictionary.TryGetValue(item.Key, out valueCollection) &&
				valueCollection.Remove(item.Value))
			{
				// Only one occurrence is removed: with list storage a key holding [1,1] keeps [1],
				// stays present, and Count falls by one.
				count--;
				if (valueCollection.Count == 0)
					dictionary.Remove(item.Key);
				return true;
			}
			return false;
        }

        /// <summary>
        /// Flattens the map into one pair per value, in key order first and collection order within
        /// a key; a key with three values yields three pairs sharing that key.
        /// </summary>
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            foreach (KeyValuePair<TKey, ICollection<TValue>> kvp in dictionary)
                foreach(TValue value in kvp.Value)
                    yield return new KeyValuePair<TKey,TValue>(kvp.Key, value);
        }
        
        IEnumerator IEnumerable.GetEnumerator()
        {
            foreach (KeyValuePair<TKey, ICollection<TValue>> kvp in dictionary)
                foreach (TValue value in kvp.Value)
                    yield return new KeyValuePair<TKey, TValue>(kvp.Key, value);
        }

        /// <summary>
        /// The casts throw InvalidCastException for arguments of the wrong type before anything is
        /// stored.
        /// </summary>
        void IDictionary.Add(object key, object value)
        {
            if(key == null) throw new ArgumentNullException("key");
            Add((TKey)key, (TValue)value);
        }

        void IDictionary.Clear()
        {
            Clear();
        }

        bool IDictionary.Contains(object key)
        {
            if(key == null) throw new ArgumentNullException("key");
            return ContainsKey((TKey)key);
        }

        /// <summary>
        /// Returns the DictionaryEntry adapter, which foreach over this instance typed as
        /// IDictionary uses, including ICollection.CopyTo below.
        /// </summary>
        IDictionaryEnumerator IDictionary.GetEnumerator()
        {
            return new DictionaryEnumerator(this);
        }

        bool IDictionary.IsFixedSize { get { return false; } }
        bool IDictionary.IsReadOnly { get { return false; } }

        ICollection IDictionary.Keys { get { return keyCollection; } }

        /// <summary>
        /// The result of Remove is discarded, so a missing key is ignored without error.
        /// </summary>
        void IDictionary.Remove(object key)
        {
            if(key == null) throw new ArgumentNullException("key");
            Remove((TKey)key);
        }

        ICollection IDictionary.Values { get { return valueCollection; } }
        object IDictionary.this[object key]
        {
            get
            {
                if(key == null) throw new ArgumentNullException("key");
                // This resolves to the public collection indexer, so the non-generic get returns a
                // read-only collection of all the key's values, not a single value.
                return this[(TKey)key];
            }
            set
            {
                // Assignment goes through the single-value generic indexer, replacing all of the
                // key's values with this one value.
                if(key == null) throw new ArgumentNullException("key");
                ((IDictionary<TKey, TValue>)this)[(TKey)key] = (TValue)value;
            }
        }

        /// <summary>
        /// Enumerating this instance as IDictionary yields DictionaryEntry items, so the array
        /// receives one DictionaryEntry per stored value, count in total.
        /// </summary>
        void ICollection.CopyTo(Array array, int index)
        {
            if (array == null) throw new ArgumentNullException();
            if (index < 0 || index >= array.Length) throw new ArgumentOutOfRangeException();
            if (array.Length - index < count) throw new ArgumentException();
            foreach (DictionaryEntry pair in (IDictionary)this)
                array.SetValue(pair, index++);
        }

        int ICollection.Count { get { return count; } }
        bool ICollection.IsSynchronized { get { return false; } }
        /// <summary>
        /// The key and value views return this same root, so the owner and its views share one lock
        /// object.
        /// </summary>
        object ICollection.SyncRoot { get { return ((ICollection)dictionary).SyncRoot; } }

        public ICollection<TValue> this[TKey key]
        {
            get
            {
                if(key == null) throw new ArgumentNullException("key");

                ICollection<TValue> valueCollection;
                // The result is a read-only wrapper over the live collection; values are added or
                // removed through the owner, not through it.
                if(dictionary.TryGetValue(key, out valueCollection))
                    return new KeyValueCollection(valueCollection);
                throw new KeyNotFoundException();
            }
            set
            {
                if(key == null) throw new ArgumentNullException("key");
                // The replacement is built before anything changes, so a null sequence throws from
                // the List or HashSet constructor while the old values and count stay intact; set
                // storage drops duplicates during the copy.
                ICollection<TValue> newValues = collectionFactory.CreateCollection(value);
                
                ICollection<TValue> oldValues;
                if(dictionary.TryGetValue(key, out oldValues))
                    count -= oldValues.Count;
                // Count follows the stored size, not the input length: setting [1,1,2] with set
                // storage adds 2, and an empty sequence leaves the key present with no values.
                dictionary[key] = newValues;
                count += newValues.Count;
            }
        }

        public bool TryGetValues(TKey key, out ICollection<TValue> values)
        {
            if(key == null) throw new ArgumentNullException("key");

            ICollection<TValue> valueCollection;
            if (dictionary.TryGetValue(key, out valueCollection)) {
                values = new KeyValueCollection(valueCollection);
                return true;
            }
            // On a miss values is null, not an empty collection.
            values = null;
            return false;
        }

        public bool Remove(TKey key, TValue value)
        {
            if(key == null) throw new ArgumentNullException("key");

            ICollection<TValue> valueCollection;
            // One matching value is removed; if that empties the collection, the key is removed as
            // well, so ContainsKey then returns false.
            if(dictionary.TryGetValue(key, out valueCollection))
                if(valueCollection.Remove(value))
                {
                    count--;
                    if(valueCollection.Count == 0)
                        dictionary.Remove(key);
                    return true;
                }

            return false;
        }

        /// <summary>
        /// Linear scan through every key's collection by way of the value view.
        /// </summary>
        public bool ContainsValue(TValue value)
        {
            return valueCollection.Contains(value);
        }

        public KeyCollection Keys { get { return keyCollection; } }
        public ValueCollection Values { get { return valueCollection; } }
        
        /// <summary>
        /// Derived from the inner dictionary's runtime type, so it reflects whichever constructor
        /// or factory method built the instance.
        /// </summary>
        public bool Sorted { get { return dictionary is SortedDictionary<TKey, ICollection<TValue>>; } }
        public bool UniqueValues { get { return collectionFactory is SetFactory<TValue>; } }
        
        /// <summary>
        /// A sorted instance has no equality comparer of its own, so the default one is returned,
        /// while its keys are actually matched through KeyComparer.
        /// </summary>
        public IEqualityComparer<TKey> KeyEqualityComparer
        {
            get
            {
                Dictionary<TKey, ICollection<TValue>> dic = dictionary as Dictionary<TKey, ICollection<TValue>>;
                return dic == null ? EqualityComparer<TKey>.Default : dic.Comparer;
            }
        }

        /// <summary>
        /// Likewise, an unsorted instance reports Comparer&lt;TKey&gt;.Default even though it never
        /// orders its keys.
        /// </summary>
        public IComparer<TKey> KeyComparer
        {
            get
            {
                SortedDictionary<TKey, ICollection<TValue>> dic = dictionary as SortedDictionary<TKey, ICollection<TValue>>;
                return dic == null ? Comparer<TKey>.Default : dic.Comparer;
            }
        }
    }
}
