/*
 * Unit helpers for weighed goods: converting a weight in grams into the unit a product is sold in,
 * and telling whether a unit name is a weight unit.
 */
using System;

namespace lorverel.util

{
    public static class ProductUtils

    {

        /// <summary>
        /// The input is in grams. 1250 gives 1.25 for 公斤, 千克 or kg, 2.5 for 斤 or the 500g forms, 25
        /// for 两, and stays 1250 for an empty unit or any other, such as 克.
        /// </summary>
        public static float getWeightByUnit(this float gWeight, string unit) {

            if (TextUtils.isEmpty(unit))

            {

                return gWeight;

            }

            if (unit.Equals("千克") || unit.Equals("公斤") || StringExtensions.EqualsIgnoreCase(unit, "kg"))

            {

                gWeight /= 1000;

            }

            else

            {

                // These cases match exactly, so 500g and 500G are listed separately, while kg
                // above is compared ignoring case.
                switch (unit)

                {

                    case "斤":

                    case "500g":

                    case "500G":

                    case "500克":

                        gWeight /= 500;

                        break;

                    case "两":

                        gWeight /= 50;

                        break;

                }

            }



            return gWeight;

        }



        public static bool isUnitOfWeight(this string unit) {

            if (TextUtils.isEmpty(unit)) {

                return false;

            }

            // Matches 斤, 两, 克, 公斤 and 千克 exactly, and g, kg, 500g and 500克 ignoring case.
            return unit.Equals("斤") ||

                   unit.Equals("两")

                   || unit.Equals("克")

                   || unit.Equals("公斤")

                   || unit.Equals("千克")

                   || StringExtensions.EqualsIgnoreCase(unit, "g")

                   || StringExtensions.EqualsIgnoreCase(unit, "kg")

                   || StringExtensions.EqualsIgnoreCase(unit, "500g")

                   || StringExtensions.EqualsIgnoreCase(unit, "500克");

        }

    }

}
