/*
 * Dictionary subclass with Put, Get and PutAll methods that do not throw on a duplicate or missing
 * key.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace lorverel.util
{
    [Serializable]
    public class Map<TKey, TValue>:Dictionary<TKey,TValue>
    {
        public Map()
        {
        }

        /// <summary>
        /// Serialization constructor for the ISerializable Dictionary base, which is rebuilt from
        /// SerializationInfo when deserialized.
        /// </summary>
        public Map(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public void PutAll(Dictionary<TKey,TValue> dictionary, KeyAlreadyExistAction action=KeyAlreadyExistAction.REPLACE)
        {
            if(dictionary==null || !(dictionary!=null && dictionary.Count>0))
                return;
            foreach (var kv in dictionary)
            {
                Put(kv.Key, kv.Value, action);
            }
        }

        public void Replace(Dictionary<TKey, TValue> dictionary)
        {
            Clear();
            PutAll(dictionary);
        }
        
        /// <summary>
        /// An existing key is overwritten only for REPLACE; any other action silently keeps the old
        /// value.
        /// </summary>
        public void Put(TKey key, TValue value, KeyAlreadyExistAction action=KeyAlreadyExistAction.REPLACE)
        {
            if (ContainsKey(key))
            {
                if (action == KeyAlreadyExistAction.REPLACE)
                    this[key] = value;
            }
            else
            {
                Add(key, value);
            }
        }

        /// <summary>
        /// A missing key and a stored default value both return default(TValue), so the result
        /// cannot tell them apart.
        /// </summary>
        public TValue Get(TKey key)
        {
            if (!ContainsKey(key))
                return default(TValue);
            return this[key];
        }
    }
    
}
