using System;


namespace RtmFitter.Tools
{
    static class DecimalExt
    {
        public static int GetDecimalPlaces(decimal decimalNumber)
        {
            // precision
            // .1 => 1
            // .001 => 3

            int i = 1; // the starting number of places
            // The multiplier grows by a factor of ten per extra place.
            decimal y = 10.0m;

            // if the decimalNumber > 0
            // if the decimalNumber * y % 1 doesn't equal 0
            // multiply y by 10 and increment by 1 to go to next place, etc..
            if (decimalNumber > 0.0m)
            {
                // For 0.25: 2.5 has a fraction, then 25 has none, giving 2. Integers, zero and
                // negatives give 1.
                while (((decimalNumber * y) % 1) != 0.0m)
                {
                    y *= 10.0m;
                    i++;
                }
            }
            return i;
        }
    }
}
