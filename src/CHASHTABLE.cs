/*
 * Wraps a Hashtable in a synchronized view. Each member takes the instance lock and then SyncRoot,
 * in that order, so a check and its update, such as Add's test for an existing key, happen
 * together. Add and Remove report success as a bool instead of throwing on a duplicate or missing
 * key. Enumeration works on a copy.
 */
using System.Collections;

namespace RalroVel
{
    /// <summary>
    /// Summary description for CHASHTABLE.
    /// </summary>
    public sealed class CHASHTABLE
    {
        private volatile Hashtable DataHT = null;
        private volatile Hashtable SyncHT = null;
        public CHASHTABLE()
        {
            DataHT = new Hashtable();
            SyncHT = Hashtable.Synchronized(DataHT);
        }

        public IEnumerator GetEnumerator()
        {
            IEnumerator retVal;
            lock (this)
            {
                lock (SyncHT.SyncRoot)
                {
                    retVal = new Hashtable(SyncHT).GetEnumerator();    // A copy, so that a later change does not break the enumeration
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns false and keeps the old value when key already exists; a null key makes
        /// Hashtable throw.
        /// </summary>
        public bool Add(object key, object value)
        {
            bool retVal = false;
            lock (this)
            {
                lock (SyncHT.SyncRoot)
                {
                    if (!SyncHT.ContainsKey(key))
                    {
                        SyncHT.Add(key, value);
                        retVal = true;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns false when key is absent, with no exception.
        /// </summary>
        public bool Remove(object key)
        {
            bool retVal = false;

            lock (this)
            {
                lock (SyncHT.SyncRoot)
                {
                    if (SyncHT.ContainsKey(key))
                    {
                        SyncHT.Remove(key);
                        retVal = true;
                    }
                }
            }
            return retVal;
        }

        public int Count
        {
            get
            {
                int retVal = 0;
                lock (this)
                {

                    lock (SyncHT.SyncRoot)
                    {
                        retVal = SyncHT.Count;
                    }
                }
                return retVal;
            }
        }

        public void Clear()
        {
            lock (this)
            {
                lock (SyncHT.SyncRoot)
                {
                    SyncHT.Clear();
                }
            }
        }

        public bool ContainsKey(object key)
        {
            bool retVal = false;
            lock (this)
            {
                lock (SyncHT.SyncRoot)
                {
                    retVal = SyncHT.ContainsKey(key);
                }
            }
            return retVal;
        }

        /// <summary>
        /// On a hit, writes the stored value into value and returns true; on a miss, leaves value
        /// unchanged and returns false. A true result with a null value means a stored null.
        /// </summary>
        public bool Value(object key, ref object value)
        {
            bool retVal = false;
            lock (this)
            {
                lock (SyncHT.SyncRoot)
                {
                    if (SyncHT.ContainsKey(key))
                    {
                        value = SyncHT[key];
                        retVal = true;
                    }
                }
            }
            return retVal;
        }
    }
}
