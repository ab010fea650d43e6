/*
 * Lets a hash set go through runtime serialization by storing its elements as a list under one key
 * and adding them back one by one when deserialized.
 */
namespace Tornelia.Stone.Collections
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.Serialization;

	[Serializable]
	public class SerializableHashSet<T> : HashSet<T>
	{
		private const string TAG_LIST = "list";

		public SerializableHashSet()
		{
		}

		public SerializableHashSet(SerializationInfo info, StreamingContext context)
		{
			// A stored value that is null or not a List<T> leaves the set empty.
			var list = info.GetValue(TAG_LIST, typeof(List<T>)) as List<T>;

			if (list == null)
			{
				return;
			}

			for (int i = 0, count = list.Count; i < count; ++i)
			{
				Add(list[i]);
			}
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue(TAG_LIST, new List<T>(this));
		}
	}
}
