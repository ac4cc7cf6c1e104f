/*
 * Pair holds two mutable values of any types, and ParamsMap is a string-to-string map with
 * chainable Put calls that is used to build request parameters.
 */
using lorverel.module.setting;
using lorverel.net;
using lorverel.net.Result;
using lorverel.net.util;
using lorverel.view;
using lorverel.view.dialog;

namespace lorverel.util

{
    public class Pair<D1, D2>

    {

        public D1 First { set; get; }

        public D2 Second { set; get; }

        public Pair(D1 first, D2 second)

        {

            First = first;

            Second = second;

        }

        public Pair()

        {

        }

        public bool IsEmpty()

        {

            // For a value-type parameter the null test is always false, so IsEmpty can be true
            // only when both values are reference types left null, for example after Clear.
            return First == null && Second == null;

        }

        public void Clear() {

            First = default(D1);

            Second = default(D2);

        }

    }

    public class ParamsMap : Map<string, string>

    {

        public object Get(string key)

        {

            // A missing key gives null instead of throwing.
            return ContainsKey(key) ? this[key] : null;

        }

        public ParamsMap Put(string key, string value) {

            // Replaces any existing value and returns the map so calls chain, as in map.Put("no",
            // num).
            Put(key, value, KeyAlreadyExistAction.REPLACE);

            return this;

        }

        public ParamsMap Put(string key, float value) {

            // The float is turned into text by string concatenation, so the current culture's
            // number format applies.
            return Put(key, value + "");

        }

    }

}
