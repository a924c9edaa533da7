/*
 * A thread-safe queue with a length cap: each Enqueue adds the item, then, under a lock, drops the
 * oldest items until Count is at most Size.
 */
using System.Collections.Concurrent;

namespace SolneNix
{
	public class FixedSizedQueue<T> : ConcurrentQueue<T>
	{
		public int Size { get; private set; }
		private readonly object syncObject = new object();

		public FixedSizedQueue(int size)
		{
			this.Size = size;
		}

		public new void Enqueue(T obj)
		{
			base.Enqueue(obj);
			lock (syncObject)
			{
				while (base.Count > Size)
				{
					T outObj;
					base.TryDequeue(out outObj);
				}
			}
		}
	}
}
