/*
 * Stores an ordered list of values under one lock and keeps a snapshot array that is rebuilt
 * through the abstract ArrayFromList after every change to the list. Values hands out that
 * snapshot without locking, while queries such as Contains, FirstOrDefault and ValueAtOrDefault
 * read the live list under the lock. Add and Remove skip values already present or absent, and
 * Values and Replace copy an array in without that check. Each successful add or remove calls a
 * hook inside the lock and a second hook after the lock is released. Where builds its result
 * through the abstract CreateCollection, so subclasses supply both the array conversion and new
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// TCollection is the concrete subclass itself, which lets Where return that subclass type
    /// rather than the base type.
    /// </summary>
    public abstract class Collection<T, TCollection> where TCollection : Collection<T, TCollection>
    {
        private List<T> _Values = new List<T>();
        private object _ValuesLock = new object();
        /// <summary>
        /// Snapshot read by Values without locking; every mutation assigns ArrayFromList's result
        /// to this field while _ValuesLock is held, instead of writing into the array already
        /// handed out.
        /// </summary>
        private T[] _ValuesCache;

        public Collection()
            : base() {
            // ArrayFromList is abstract, so this call runs the subclass override before the
            // subclass constructor body has run; overrides must not rely on fields that body sets.
            _ValuesCache = ArrayFromList(_Values);
        }

        public int Count {
            // Reads the list count without taking the lock, so it may not match a Values snapshot
            // taken at the same moment.
            get { return _Values.Count; }
        }

        public T[] Values {
            get { return _ValuesCache; }
            set {
                // Copies the given array into the list without checking for duplicates or nulls; a
                // null array leaves the collection empty.
                lock (_ValuesLock) {
                    _Values.Clear();
                    if (value != null) {
                        _Values.AddRange(value);
                    }
                    _ValuesCache = ArrayFromList(_Values);
                }
            }
        }

        /// <summary>
        /// Gets an array of the values in the collection.
        /// </summary>
        public T[] ToArray() {
            lock (_ValuesLock) {
                return ArrayFromList(_Values);
            }
        }

        /// <summary>
        /// Walks the snapshot array, so a callback that adds or removes values does not change this
        /// loop; the index counts from 0 in snapshot order.
        /// </summary>
        public void ForEach(Action2<T, int> callback) {
            var counter = 0;
            foreach (T value in this.Values) {
                callback.Invoke(value, counter++);
            }
        }

        /// <summary>
        /// Same steps as the Values setter: clear, copy without a duplicate check, then rebuild the
        /// snapshot.
        /// </summary>
        public void Replace(T[] values) {
            lock (_ValuesLock) {
                _Values.Clear();
                if (values != null) {
                    _Values.AddRange(values);
                }
                _ValuesCache = ArrayFromList(_Values);
            }
        }

        public T Value {
            get {
                lock (_ValuesLock) {
                    // Returns the first element, or default(T) when the list is empty.
                    if (_Values.Count > 0) {
                        return _Values[0];
                    }
                    return default(T);
                }
            }
            set {
                lock (_ValuesLock) {
                    _Values.Clear();
                    // Replaces the contents with just this value; assigning null leaves the
                    // collection empty.
                    if (value != null) {
                        _Values.Add(value);
                    }
                    _ValuesCache = ArrayFromList(_Values);
                }
            }
        }

        /// <summary>
        /// Runs inside _ValuesLock right after the value is stored, so an override sees the list
        /// and snapshot already updated.
        /// </summary>
        protected virtual void AddSuccess(T value) {
        }

        /// <summary>
        /// Runs after _ValuesLock is released on the Add and AddMany paths, once for each value
        /// actually added.
        /// </summary>
        protected virtual void AddSuccessNoLock(T value) {
        }

        public virtual bool Add(T value) {
            var added = false;
            // Null values and values already in the list (by List.Contains) are ignored and return
            // false; e.g. adding "a" twice returns true, then false, and leaves Count at 1.
            if (value != null) {
                lock (_ValuesLock) {
                    if (!_Values.Contains(value)) {
                        added = true;
                        _Values.Add(value);
                        _ValuesCache = ArrayFromList(_Values);
                        AddSuccess(value);
                    }
                }

                if (added) {
                    AddSuccessNoLock(value);
                }
            }
            return added;
        }

        public void AddMany(T[] values) {
            // Checks each value against the list, including values added earlier in the same call,
            // so duplicates inside the array are added once; the snapshot is rebuilt after each
            // added value.
            if (values != null) {
                var valuesAdded = new List<T>();
                lock (_ValuesLock) {
                    foreach (T value in values) {
                        if (!_Values.Contains(value)) {
                            _Values.Add(value);
                            _ValuesCache = ArrayFromList(_Values);
                            valuesAdded.Add(value);
                            AddSuccess(value);
                        }
                    }
                }
                // The post-lock hook runs only after the whole array has been processed, in the
                // order the values were added.
                foreach (T value in valuesAdded) {
                    AddSuccessNoLock(value);
                }
            }
        }

        protected virtual void RemoveSuccess(T value) {
        }

        protected virtual void RemoveSuccessNoLock(T value) {
        }

        public T RemoveFirst() {
            lock (_ValuesLock) {
                if (_Values.Count > 0) {
                    T value = _Values[0];
                    // Remove takes the same lock again, which Monitor allows because it is
                    // reentrant; on this path RemoveSuccessNoLock therefore runs while this method
                    // still holds the lock.
                    this.Remove(value);
                    return value;
                }
            }
            return default(T);
        }

        public T RemoveLast() {
            lock (_ValuesLock) {
                if (_Values.Count > 0) {
                    T value = _Values[_Values.Count - 1];
                    this.Remove(value);
                    return value;
                }
            }
            return default(T);
        }

        public T RemoveFirst(Function1<T, bool> condition) {
            lock (_ValuesLock) {
                for (int i = 0; i < _Values.Count; i++) {
                    T value = _Values[i];
                    // Removes the first value matching condition, scanning from index 0; the
                    // condition runs with the lock held.
                    if (condition(value)) {
                        this.Remove(value);
                        return value;
                    }
                }
            }
            return default(T);
        }

        public T RemoveLast(Function1<T, bool> condition) {
            lock (_ValuesLock) {
                // Scans from the end, so among several matches the one with the highest index is
                // removed.
                for (var i = _Values.Count - 1; i >= 0; i--) {
                    T value = _Values[i];
                    if (condition(value)) {
                        this.Remove(value);
                        return value;
                    }
                }
            }
            return default(T);
        }

        public bool Remove(T value) {
            var removed = false;
            if (value != null) {
                lock (_ValuesLock) {
                    // List.Remove drops only the first equal occurrence, so a duplicate copied in
                    // through Values or Replace stays in the list.
                    if (_Values.Remove(value)) {
                        _ValuesCache = ArrayFromList(_Values);
                        removed = true;
                        RemoveSuccess(value);
                    }
                }

                if (removed) {
                    RemoveSuccessNoLock(value);
                }
            }
            return removed;
        }

        public void RemoveMany(T[] values) {
            // Values not found are skipped; the hooks fire only for values that were removed.
            if (values != null && values.Length > 0) {
                var valuesRemoved = new List<T>();
                lock (_ValuesLock) {
                    foreach (T value in values) {
                        if (_Values.Remove(value)) {
                            _ValuesCache = ArrayFromList(_Values);
                            valuesRemoved.Add(value);
                            RemoveSuccess(value);
                        }
                    }
                }
                foreach (T value in valuesRemoved) {
                    RemoveSuccessNoLock(value);
                }
            }
        }

        public virtual void RemoveAll() {
            T[] valuesRemoved;
            lock (_ValuesLock) {
                // The removed values are captured before the list is replaced so that both hooks
                // can still be called for each of them.
                valuesRemoved = ArrayFromList(_Values);
                _Values = new List<T>();
                _ValuesCache = ArrayFromList(_Values);
                foreach (T value in valuesRemoved) {
                    RemoveSuccess(value);
                }
            }
            foreach (T value in valuesRemoved) {
                RemoveSuccessNoLock(value);
            }
        }

        public bool Any() {
            // With a null predicate, Any returns true exactly when the list has at least one
            // element.
            return this.Any(null);
        }

        public bool Any(Function1<T, bool> predicate) {
            lock (_ValuesLock) {
                foreach (T value in _Values) {
                    if (predicate == null || predicate(value)) {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool Contains(T value) {
            if (value != null) {
                lock (_ValuesLock) {
                    return _Values.Contains(value);
                }
            }
            return false;
        }

        public T ValueAt(int index) {
            var value = this.ValueAtOrDefault(index);
            // A stored null or a missing index both throw here; for a non-nullable value type T
            // the null check is never true, so default(T) is returned instead.
            if (value == null) {
                throw new Exception(string.Format("Value does not exist at index {0}.", index.ToString()));
            }
            return value;
        }

        public T ValueAtOrDefault(int index) {
            lock (_ValuesLock) {
                // A negative index passes this check but matches no position in the walk, so
                // default(T) is returned; e.g. with 3 values, index 2 returns the third and index
                // 5 returns default.
                if (index < _Values.Count) {
                    var valueIndex = 0;
                    foreach (T value in _Values) {
                        if (valueIndex == index) {
                            return value;
                        }
                        valueIndex++;
                    }
                }
            }
            return default(T);
        }

        public T First() {
            var value = this.FirstOrDefault();
            if (value == null) {
                throw new Exception("The collection does not contain any values.");
            }
            return value;
        }

        public T First(Function1<T, bool> predicate) {
            var value = this.FirstOrDefault(predicate);
            if (value == null) {
                throw new Exception("The collection does not contain any matching values.");
            }
            return value;
        }

        public T FirstOrDefault() {
            return this.FirstOrDefault(null);
        }

        public T FirstOrDefault(Function1<T, bool> predicate) {
            lock (_ValuesLock) {
                foreach (T value in _Values) {
                    if (predicate == null || predicate(value)) {
                        return value;
                    }
                }
            }
            return default(T);
        }

        public T Last() {
            var value = this.LastOrDefault();
            if (value == null) {
                throw new Exception("The collection does not contain any values.");
            }
            return value;
        }

        public T Last(Function1<T, bool> predicate) {
            var value = this.LastOrDefault(predicate);
            if (value == null) {
                throw new Exception("The collection does not contain any matching values.");
            }
            return value;
        }

        public T LastOrDefault() {
            return this.LastOrDefault(null);
        }

        public T LastOrDefault(Function1<T, bool> predicate) {
            lock (_ValuesLock) {
                // iterate the values in reverse order
                for (var valueIndex = _Values.Count - 1; valueIndex > -1; valueIndex--) {
                    T value = _Values[valueIndex];
                    if (predicate == null || predicate(value)) {
                        return value;
                    }
                }
            }
            return default(T);
        }

        public T Single() {
            var value = this.SingleOrDefault();
            if (value == null) {
                throw new Exception("The collection does not contain a single value.");
            }
            return value;
        }

        public T Single(Function1<T, bool> predicate) {
            var value = this.SingleOrDefault(predicate);
            if (value == null) {
                throw new Exception("The collection does not contain a single matching value.");
            }
            return value;
        }

        public T SingleOrDefault() {
            return this.SingleOrDefault(null);
        }

        public T SingleOrDefault(Function1<T, bool> predicate) {
            var hasValue = false;
            var singleValue = default(T);
            lock (_ValuesLock) {
                foreach (T value in _Values) {
                    if (predicate == null || predicate(value)) {
                        // Throws as soon as a second match is found; with no match, default(T) is
                        // returned.
                        if (hasValue) {
                            throw new Exception("Collection contains more than one matching element.");
                        }
                        singleValue = value;
                        hasValue = true;
                    }
                }
            }
            return singleValue;
        }

        public TCollection Where(Function2<T, int, bool> predicate) {
            var filtered = this.CreateCollection();
            lock (_ValuesLock) {
                var valueIndex = 0;
                foreach (T value in _Values) {
                    // valueIndex counts every element, not just the matches; e.g. for [x, y, z]
                    // the predicate sees y with index 1 even if x was rejected.
                    if (predicate == null || predicate(value, valueIndex)) {
                        // The new collection's Add applies its own duplicate and null checks under
                        // its own lock, nested inside this collection's lock.
                        filtered.Add(value);
                    }
                    valueIndex++;
                }
            }
            return filtered;
        }

        /// <summary>
        /// Called after every mutation, always with _ValuesLock held except in the constructor.
        /// </summary>
        protected abstract T[] ArrayFromList(List<T> list);

        protected abstract TCollection CreateCollection();
    }
}
