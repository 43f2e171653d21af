using System;
using System.Globalization;

namespace ZenraRo.Engineering
{
    /// <summary>
    /// A solution in water whose density is known by weight percent at 20 C,
    /// taken as straight between the entries of its table.
    /// </summary>
    public sealed class Solution
    {
        /// <summary>kg/m3 in one lb/gal, for the messages.</summary>
        private const double PoundsPerGallon = 0.45359237d / 3.785411784e-3;

        // Densities of aqueous solutions at 20 C by weight percent, kg/m3, from the CRC Handbook of
        // Chemistry and Physics, "Concentrative properties of aqueous solutions".

        /// <summary>Hydrochloric acid, HCl, up to 40 %.</summary>
        public static readonly Solution HydrochloricAcid = new Solution("hydrochloric acid", new[]
        {
            0d, 998.2d, 0.5d, 1000.7d, 1d, 1003.1d, 2d, 1008.1d, 3d, 1013.0d, 4d, 1017.9d,
            5d, 1022.8d, 6d, 1027.8d, 7d, 1032.7d, 8d, 1037.7d, 9d, 1042.6d, 10d, 1047.6d,
            12d, 1057.6d, 14d, 1067.6d, 16d, 1077.7d, 18d, 1087.8d, 20d, 1098.0d, 22d, 1108.3d,
            24d, 1118.5d, 26d, 1128.8d, 28d, 1139.1d, 30d, 1149.2d, 32d, 1159.4d, 34d, 1169.3d,
            36d, 1179.1d, 38d, 1188.6d, 40d, 1197.7d,
        });

        /// <summary>Sodium chloride, NaCl, up to 26 %, near saturation.</summary>
        public static readonly Solution SodiumChloride = new Solution("sodium chloride", new[]
        {
            0d, 998.2d, 0.5d, 1001.8d, 1d, 1005.3d, 2d, 1012.5d, 3d, 1019.6d, 4d, 1026.8d,
            5d, 1034.0d, 6d, 1041.3d, 7d, 1048.6d, 8d, 1055.9d, 9d, 1063.3d, 10d, 1070.7d,
            12d, 1085.7d, 14d, 1100.8d, 16d, 1116.2d, 18d, 1131.9d, 20d, 1147.8d, 22d, 1164.0d,
            24d, 1180.4d, 26d, 1197.2d,
        });

        /// <summary>Potassium chloride, KCl, up to 24 %, near saturation.</summary>
        public static readonly Solution PotassiumChloride = new Solution("potassium chloride", new[]
        {
            0d, 998.2d, 0.5d, 1001.4d, 1d, 1004.6d, 2d, 1011.0d, 3d, 1017.4d, 4d, 1023.9d,
            5d, 1030.4d, 6d, 1036.9d, 7d, 1043.4d, 8d, 1050.0d, 9d, 1056.6d, 10d, 1063.3d,
            12d, 1076.8d, 14d, 1090.5d, 16d, 1104.3d, 18d, 1118.5d, 20d, 1132.8d, 22d, 1147.4d,
            24d, 1162.3d,
        });

        /// <summary>Calcium chloride, CaCl2, up to 40 %.</summary>
        public static readonly Solution CalciumChloride = new Solution("calcium chloride", new[]
        {
            0d, 998.2d, 0.5d, 1002.4d, 1d, 1006.5d, 2d, 1014.8d, 3d, 1023.2d, 4d, 1031.6d,
            5d, 1040.1d, 6d, 1048.6d, 7d, 1057.2d, 8d, 1065.9d, 9d, 1074.7d, 10d, 1083.5d,
            12d, 1101.4d, 14d, 1119.8d, 16d, 1138.6d, 18d, 1157.8d, 20d, 1177.5d, 22d, 1197.6d,
            24d, 1218.0d, 26d, 1238.8d, 28d, 1260.0d, 30d, 1281.6d, 32d, 1303.6d, 34d, 1326.0d,
            36d, 1348.8d, 38d, 1372.0d, 40d, 1395.7d,
        });

        private readonly string name;
        private readonly double[] strengths;
        private readonly double[] densities;

        /// <summary>A table given as pairs of weight percent and density in kg/m3, both rising.</summary>
        private Solution(string name, double[] pairs)
        {
            this.name = name;
            strengths = new double[pairs.Length / 2];
            densities = new double[pairs.Length / 2];
            for (int i = 0; i < strengths.Length; i++)
            {
                strengths[i] = pairs[2 * i];
                densities[i] = pairs[2 * i + 1];
            }
        }

        /// <summary>The density at this weight percent (15 for 15 %), kg/m3.</summary>
        public double DensityAt(double percent)
        {
            double most = strengths[strengths.Length - 1];
            // Written so that NaN fails the test too.
            if (!(percent >= 0d && percent <= most))
                throw new ArgumentException("The table for " + name + " goes from 0 to " + Say(most, "0.##") + " % by weight.");
            return Between(strengths, densities, percent);
        }

        /// <summary>The weight percent (15 for 15 %) that gives this density in kg/m3.</summary>
        public double StrengthAt(double density)
        {
            // The first entry of every table is water alone, 998.2 kg/m3.
            double least = densities[0];
            double most = densities[densities.Length - 1];
            if (!(density >= least && density <= most))
                throw new ArgumentException("A solution of " + name + " at 20 C is from " + Say(least, "0.#") + " kg/m3 (" +
                    Say(least / PoundsPerGallon, "0.####") + " lb/gal), water alone, to " + Say(most, "0.#") + " kg/m3 (" +
                    Say(most / PoundsPerGallon, "0.####") + " lb/gal).");
            return Between(densities, strengths, density);
        }

        /// <summary>Reads y at x, straight between the two entries of xs around it.</summary>
        private static double Between(double[] xs, double[] ys, double x)
        {
            int i = 1;
            while (i < xs.Length - 1 && x > xs[i])
                i++;
            return ys[i - 1] + (ys[i] - ys[i - 1]) * (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
        }

        private static string Say(double value, string format)
        {
            return value.ToString(format, CultureInfo.CurrentCulture);
        }
    }
}
