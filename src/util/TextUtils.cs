/*
 * String checks: isEmpty for null or empty, and Equals, which tells whether every argument matches
 * the first.
 */
using System;

namespace lorverel.util

{
    public class TextUtils

    {

        public static bool isEmpty(string value) => string.IsNullOrEmpty(value);

        public static bool Equals(params string[] strArr)

        {

            // Fewer than two strings give false. Nulls match only nulls, so (null, null) is true
            // and ("a", "a", null) is false.
            if (strArr.Length < 2)

            {

                return false;

            }

            var targetStr = strArr[0];

            bool f = targetStr == null;

            for (int i = 1; i < strArr.Length; i++)

            {

                string str = strArr[i];

                if (f)

                {

                    if (str != null)

                    {

                        return false;

                    }

                }

                else if (!targetStr.Equals(str))

                {

                    return false;

                }

            }

            return true;

        }

    }

}
