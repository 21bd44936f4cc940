using System;

namespace AP
{
    /// <summary>
    /// Summary description for MathLib.
    /// </summary>
    public class Math
    {
        #region Constant(s) and/or Read-Only(s)            
        // Constants from AlgLib:
        public const double MachineEpsilon = 5E-16;
        public const double MaxRealNumber = 1E300;
        public const double MinRealNumber = 1E-300;
        #endregion


        #region method(s)
        /// <summary>
        /// Returns the square of its argument.
        /// </summary>
        /// <param name="X"></param>
        /// <returns>Return X ^2</returns>
        public static double Sqr(double X)
        {
            // For |X| above about 1.3E154 the product overflows to positive infinity instead of
            // throwing.
            return X * X;
        }
        #endregion
    }
}
