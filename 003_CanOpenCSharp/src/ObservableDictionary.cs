using System.Collections.Generic;
using CommonToolLibrary.CustomCollections;

namespace CanOpenCSharp
{
    /// <summary>
    /// 004's observable dictionary, enumerated as key/value pairs.
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : ObservableConcurrentDictionary<TKey, TValue>
    {
        public new IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return ((IEnumerable<KeyValuePair<TKey, TValue>>)this).GetEnumerator();
        }
    }
}
