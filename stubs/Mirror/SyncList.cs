// Stand-in for Mirror's SyncList<T>: a list the server polls like a SyncVar and sends whole when it changed.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Mirror
{
    interface ISyncList
    {
        void Set(IList items);
    }

    public class SyncList<T> : Collection<T>, ISyncList
    {
        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items) Add(item);
        }

        void ISyncList.Set(IList items)
        {
            Clear();
            foreach (T item in items) Add(item);
        }
    }
}
