/*
 * Wraps an ArrayList in a synchronized view and exposes list operations that each take the
 * instance lock and then the list's SyncRoot, always in that order, so every read or write runs as
 * one step under both locks. DataAL holds the items and SyncAL is the synchronized wrapper that
 * every member goes through; both are set only in the constructors. ReadAll and ReadAllToByte
 * return new arrays. The indexer getter, Seek and Get return null instead of throwing when nothing
 * matches.
 */
using System;
using System.Collections;

namespace RalroVel
{
    /// <summary>
    /// Summary description for CARRAYLIST.
    /// </summary>
    public sealed class CARRAYLIST
    {
        /// <summary>
        /// Backing list; after construction it is reached only through SyncAL.
        /// </summary>
        private volatile ArrayList DataAL = null;
        private volatile ArrayList SyncAL = null;
        public CARRAYLIST()
        {
            DataAL = new ArrayList();
            SyncAL = ArrayList.Synchronized(DataAL);
        }

        /// <summary>
        /// With TypeCode.Byte the list is filled with capacity zero bytes, so Count equals
        /// capacity: (TypeCode.Byte, 4) gives four 0 entries. Any other type code leaves the list
        /// empty with only the storage reserved.
        /// </summary>
        public CARRAYLIST(TypeCode type, int capacity)
        {
            DataAL = new ArrayList(capacity);
            SyncAL = ArrayList.Synchronized(DataAL);
            switch (type)
            {
                case TypeCode.Byte:
                    {
                        byte[] value = new byte[capacity];
                        AddRange(value);
                    }
                    break;
            }
        }

        public CARRAYLIST(object[] value)
        {
            DataAL = new ArrayList();
            SyncAL = ArrayList.Synchronized(DataAL);

            lock (this)
            {
                lock (SyncAL.SyncRoot)
                {
                    // A null array adds nothing and leaves an empty list.
                    if (value != null)
                        SyncAL.AddRange(value);
                }
            }
        }

        public CARRAYLIST(byte[] value)
        {
            DataAL = new ArrayList();
            SyncAL = ArrayList.Synchronized(DataAL);

            lock (this)
            {
                lock (SyncAL.SyncRoot)
                {
                    // A null array adds nothing and leaves an empty list.
                    if (value != null)
                        SyncAL.AddRange(value);
                }
            }
        }

        public int Capacity
        {
            get
            {
                int retVal = 0;
                lock (this)
                {
                    retVal = 0;
                    lock (SyncAL.SyncRoot)
                    {
                        retVal = SyncAL.Capacity;
                    }
                }
                return retVal;
            }
            set
            {
                lock (this)
                {
                    lock (SyncAL.SyncRoot)
                    {
                        // Setting a value below Count makes ArrayList throw
                        // ArgumentOutOfRangeException.
                        SyncAL.Capacity = value;
                    }
                }
            }
        }

        public void AddRange(byte[] value)
        {
            lock (this)
            {
                lock (SyncAL.SyncRoot)
                {
                    // Unlike the constructors, this does no null check, so a null array reaches
                    // ArrayList.AddRange, which throws.
                    SyncAL.AddRange(value);
                }
            }
        }

        public void AddRange(object[] value)
        {
            lock (this)
            {
                lock (SyncAL.SyncRoot)
                {
                    SyncAL.AddRange(value);
                }
            }
        }

        public int Add(object value)
        {
            int retVal = 0;
            lock (this)
            {
                retVal = 0;
                lock (SyncAL.SyncRoot)
                {
                    // Returns the zero-based index at which value was appended.
                    retVal = SyncAL.Add(value);
                }
            }
            return retVal;
        }

        public void Remove(object value)
        {
            lock (this)
            {
                lock (SyncAL.SyncRoot)
                {
                    // Removes only the first element equal to value; a value that is not present
                    // is ignored.
                    SyncAL.Remove(value);
                }
            }
        }

        public int Count
        {
            get
            {
                int retVal = 0;
                lock (this)
                {
                    retVal = 0;
                    lock (SyncAL.SyncRoot)
                    {
                        retVal = SyncAL.Count;
                    }
                }
                return retVal;
            }
        }

        public void Clear()
        {
            lock (this)
            {
                lock (SyncAL.SyncRoot)
                {
                    SyncAL.Clear();
                }
            }

        }

        public object[] ReadAll()
        {
            object[] retVal;
            lock (this)
            {
                retVal = null;
                lock (SyncAL.SyncRoot)
                {
                    // ToArray builds a new object array, so changing the result does not touch the
                    // list.
                    retVal = SyncAL.ToArray();
                }
            }

            return retVal;
        }

        public byte[] ReadAllToByte()
        {
            byte[] retVal;
            lock (this)
            {
                retVal = null;
                lock (SyncAL.SyncRoot)
                {
                    // The copy unboxes each element into the byte array, so every element must be
                    // a boxed byte or the copy throws; an empty list gives an empty array.
                    retVal = new byte[SyncAL.Count];
                    SyncAL.ToArray().CopyTo(retVal, 0);
                }
            }
            return retVal;
        }

        public bool Contains(object value)
        {
            bool retVal;
            lock (this)
            {
                retVal = false;
                lock (SyncAL.SyncRoot)
                {
                    retVal = SyncAL.Contains(value);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns the stored element that equals value, which may be a different instance from
        /// value. Null means either no match or a stored null.
        /// </summary>
        public object Seek(object value)
        {
            object retVal = null;
            int i = -1;
            lock (this)
            {
                retVal = null;
                lock (SyncAL.SyncRoot)
                {
                    i = SyncAL.IndexOf(value);
                    if (i >= 0)
                    {
                        retVal = SyncAL[i];
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Like Seek, but also removes the match. IndexOf and Remove both find the first element
        /// equal to value, so the element returned is the one removed.
        /// </summary>
        public object Get(object value)
        {
            object retVal = null;
            int i = -1;
            lock (this)
            {
                retVal = null;
                lock (SyncAL.SyncRoot)
                {
                    i = SyncAL.IndexOf(value);
                    if (i >= 0)
                    {
                        retVal = SyncAL[i];
                        SyncAL.Remove(value);
                    }
                }
            }
            return retVal;
        }

        public object this[int index]
        {
            get
            {
                object retVal;
                lock (this)
                {
                    retVal = null;
                    lock (SyncAL.SyncRoot)
                    {
                        // An out-of-range index yields null rather than an exception.
                        if ((index >= 0) && (index < SyncAL.Count))
                        {
                            retVal = SyncAL[index];
                        }
                    }
                }
                return retVal;
            }
            set
            {
                lock (this)
                {
                    lock (SyncAL.SyncRoot)
                    {
                        // The setter has no range check, so an index outside 0 to Count-1 throws
                        // from ArrayList.
                        SyncAL[index] = value;
                    }
                }
            }
        }
    }
}
