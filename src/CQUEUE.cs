/*
 * Wraps a Queue in a synchronized view, taking the instance lock and then SyncRoot for each
 * operation. Data's setter enqueues and its getter dequeues, so every read removes an item;
 * PeekData reads without removing. Both getters return null on an empty queue, which looks the
 * same as a stored null.
 */
using System.Collections;

namespace RalroVel
{
	/// <summary>
	/// Summary description for CQUEUE.
	/// </summary>
	public sealed class CQUEUE
	{
		private volatile Queue	DataQ=null;
		private volatile Queue	SyncQ=null;
		public CQUEUE()
		{
			DataQ=new Queue();
			SyncQ=Queue.Synchronized(DataQ);
		}

		public object PeekData 
		{
			get
			{
				object retVal;
				lock(this)
				{
					retVal=null;
					lock(SyncQ.SyncRoot)
					{
						if(SyncQ.Count>0)
						{
							retVal=SyncQ.Peek();
						}
					}
				}
				return retVal;
			}
		}
		public object Data
		{
			get
			{
				object retVal;
				lock(this)
				{
					retVal=null;
					lock(SyncQ.SyncRoot)
					{
						if(SyncQ.Count>0)
						{
							retVal=SyncQ.Dequeue();
						}
					}
				}
				return retVal;
			}
			set
			{
				lock(this)
				{
					lock(SyncQ.SyncRoot)
					{
						SyncQ.Enqueue(value);
					}
				}
			}
		}

		public int Count
		{
			get
			{
				int retVal=0;
				lock(this)
				{
					retVal=0;
					lock(SyncQ.SyncRoot)
					{
						retVal=SyncQ.Count;
					}
				}
				return retVal;
			}
		}

		public void Clear()
		{
			lock(this)
			{
				lock(SyncQ.SyncRoot)
				{
					SyncQ.Clear();
				}
			}
		}
	}
}
