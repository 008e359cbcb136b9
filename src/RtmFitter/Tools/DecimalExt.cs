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
            // Mantissa 100 with scale 1 is 10.0, and the zero below is 0.0. The multiplier grows
            // by a factor of ten per extra place.
            decimal y = new Decimal(100, 0, 0, false, 1);

            // if the decimalNumber > 0
            // if the decimalNumber * y % 1 doesn't equal 0
            // multiply y by 10 and increment by 1 to go to next place, etc..
            if (decimalNumber > new Decimal(0, 0, 0, false, 1))
            {
                // For 0.25: 2.5 has a fraction, then 25 has none, giving 2. Integers, zero and
                // negatives give 1.
                while (((decimalNumber * y) % 1) != new Decimal(0, 0, 0, false, 1))
                {
                    y *= new Decimal(100, 0, 0, false, 1);
                    i++;
                }
            }
            return i;
        }
    }
}
