/*
 * A growable list that Unity can serialize: the items live in mBuffer[0..mCount), and both of
 * those fields are serialized, while the comparer and the read-only wrapper are rebuilt lazily.
 * Add and Insert grow the buffer through expand, removals shift items to the left, and Clear only
 * resets the count. Slots past Count can still hold old items until Clean runs, and
 * OnBeforeSerialize calls Clean so those items are not written out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace Blaze
{
    /// <summary>
    /// https://github.com/tasharen/UIWidgets_free/blob/master/Scripts/Other/BetterList.cs
    /// 内存在大于64位状态下，由于相关编译设置以64位算，同时4个标量的总长度已经足以保证不会自动补齐
    /// 因此我们没有刻意设计内存布局以保证内存对齐 - 2018.02.02
    /// </summary>
    [Serializable]
    public class SRList<T> : IList<T>, ISerializationCallbackReceiver
    {
        /// <summary>
        /// The array's length is the capacity and can exceed Count; it stays null until the first
        /// Add or Insert.
        /// </summary>
        [SerializeField] private T[] mBuffer;

        [SerializeField] private int mCount;
        private EqualityComparer<T> mEqualityComparer;

        private ReadOnlyCollection<T> mReadOnlyWrapper;

        public T[] Buffer
        {
            get { return mBuffer; }
            private set { mBuffer = value; }
        }

        public int Count
        {
            get { return mCount; }
            private set { mCount = value; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public T this[int index]
        {
            get
            {
                if (Buffer == null)
                {
                    throw new IndexOutOfRangeException();
                }

                return Buffer[index];
            }
            set
            {
                if (Buffer == null)
                {
                    throw new IndexOutOfRangeException();
                }

                Buffer[index] = value;
            }
        }

        private EqualityComparer<T> EqualityComparer
        {
            get
            {
                // This field is not serialized, so it is filled in on first use.
                if (mEqualityComparer == null)
                {
                    mEqualityComparer = EqualityComparer<T>.Default;
                }

                return mEqualityComparer;
            }
        }

        public void Add(T item)
        {
            // Grows when there is no buffer yet or every slot is taken, so Buffer[Count] below
            // always exists.
            if (Buffer == null || Count == Buffer.Length)
            {
                expand();
            }

            Buffer[Count++] = item;
        }

        public void Clear()
        {
            // Old items stay in the buffer; call Clear(true) or Clean to drop those references.
            Count = 0;
        }

        public bool Contains(T item)
        {
            if (Buffer == null)
            {
                return false;
            }

            for (var i = 0; i < Count; ++i)
            {
                if (EqualityComparer.Equals(Buffer[i], item))
                {
                    return true;
                }
            }

            return false;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            // Trim first shrinks the buffer to exactly Count items, so copying the whole buffer
            // copies only the live range; with Count 0 it copies an empty array.
            Trim();
            Buffer.CopyTo(array, arrayIndex);
        }

        public bool Remove(T item)
        {
            if (Buffer == null)
            {
                return false;
            }

            var index = IndexOf(item);
            if (index < 0)
            {
                return false;
            }

            RemoveAt(index);

            return true;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<T> GetEnumerator()
        {
            if (Buffer == null)
            {
                yield break;
            }

            // Count is read on every step, so items added during enumeration are also yielded.
            for (var i = 0; i < Count; ++i)
            {
                yield return Buffer[i];
            }
        }

        public int IndexOf(T item)
        {
            if (Buffer == null)
            {
                return -1;
            }

            for (var i = 0; i < Count; ++i)
            {
                if (EqualityComparer.Equals(Buffer[i], item))
                {
                    return i;
                }
            }

            return -1;
        }

        public void Insert(int index, T item)
        {
            if (Buffer == null || Count == Buffer.Length)
            {
                expand();
            }

            // An index at or past Count appends instead: with Count 3, Insert(10, x) puts x at
            // index 3.
            if (index < Count)
            {
                // Shifts from the end: with Count 3 and index 1, Buffer[3] gets Buffer[2], then
                // Buffer[2] gets Buffer[1], which frees slot 1.
                for (var i = Count; i > index; --i)
                {
                    Buffer[i] = Buffer[i - 1];
                }

                Buffer[index] = item;
                ++Count;
            }
            else
            {
                Add(item);
            }
        }

        public void RemoveAt(int index)
        {
            // An index at or above Count is ignored rather than thrown.
            if (Buffer == null || index >= Count)
            {
                return;
            }

            --Count;
            Buffer[index] = default(T);

            // Closes the gap: with Count 4 and index 1, Count becomes 3 and items 2 and 3 move to
            // slots 1 and 2; the old slot 3 keeps its value until Clean.
            for (var i = index; i < Count; ++i)
            {
                Buffer[i] = Buffer[i + 1];
            }
        }

        public void OnAfterDeserialize()
        {
        }

        public void OnBeforeSerialize()
        {
            Clean();
        }

        public SRList()
        {
        }

        public SRList(int capacity)
        {
            Buffer = new T[capacity];
        }

        public SRList(IEnumerable<T> source)
        {
            AddRange(source);
        }

        /// <summary>
        /// 追加一段列表
        /// </summary>
        /// <param name="range"></param>
        public void AddRange(IEnumerable<T> range)
        {
            foreach (var item in range)
            {
                Add(item);
            }
        }

        /// <summary>
        /// 创建只读列表
        /// </summary>
        /// <returns></returns>
        public ReadOnlyCollection<T> AsReadOnly()
        {
            if (mReadOnlyWrapper == null)
            {
                // ReadOnlyCollection wraps this list rather than copying it, so one cached wrapper
                // also shows later changes.
                mReadOnlyWrapper = new ReadOnlyCollection<T>(this);
            }

            return mReadOnlyWrapper;
        }

        /// <summary>
        /// Clears the array and releases the memory.
        /// </summary>
        public void Clean()
        {
            if (Buffer == null)
            {
                return;
            }

            // Resets every slot beyond Count to default, keeping both the live items and the
            // buffer size.
            for (var i = Count; i < mBuffer.Length; ++i)
            {
                mBuffer[i] = default(T);
            }
        }

        public void Clear(bool clean)
        {
            Clear();

            if (!clean)
            {
                return;
            }

            Clean();
        }

        /// <summary>
        ///     排序（小到大）
        /// </summary>
        /// <param name="comparer"></param>
        public void Sort(Comparison<T> comparer)
        {
            // Bubble sort: passes repeat until one makes no swap, so equal items keep their order
            // and an already sorted list costs a single pass.
            var changed = true;

            while (changed)
            {
                changed = false;

                for (var i = 1; i < Count; i++)
                {
                    if (comparer(Buffer[i - 1], Buffer[i]) > 0)
                    {
                        var temp = Buffer[i];
                        Buffer[i] = Buffer[i - 1];
                        Buffer[i - 1] = temp;
                        changed = true;
                    }
                }
            }
        }

        /// <summary>
        /// 压缩列表
        /// </summary>
        public void Trim()
        {
            // A non-empty list is copied into an array of exactly Count slots; an empty list gets
            // a zero-length array rather than null.
            if (Count > 0)
            {
                if (Count < Buffer.Length)
                {
                    var list = new T[Count];

                    for (var i = 0; i < Count; ++i)
                    {
                        list[i] = Buffer[i];
                    }

                    Buffer = list;
                }
            }
            else
            {
                Buffer = new T[0];
            }
        }

        private void expand()
        {
            // Doubles the capacity with a floor of 32: a 32-slot buffer becomes 64, and a
            // zero-length one from Trim or SRList(0) becomes 32.
            var list = Buffer != null ? new T[Mathf.Max(Buffer.Length << 1, 32)] : new T[32];

            if (Buffer != null && Count > 0)
            {
                Buffer.CopyTo(list, 0);
            }

            Buffer = list;
        }
    }
}
