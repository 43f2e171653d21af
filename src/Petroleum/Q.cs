using System;

namespace ZenraRo.Petroleum
{
    /// <summary>
    /// The quantities the calculators reckon in, each with the units a box
    /// may be shown in. Values are held in SI: a quantity's SI unit is the
    /// one whose scale is 1, as noted beside it.
    /// </summary>
    public static class Q
    {
        /// <summary>Standard gravity, m/s².</summary>
        public const double G = 9.80665d;

        // The exact conversion factors of NIST Special Publication 811, in SI units.
        private const double Inch = 0.0254d;
        private const double Foot = 0.3048d;
        private const double Mile = 1609.344d;
        private const double Pound = 0.45359237d;
        private const double PoundForce = 4.4482216152605d;
        private const double Psi = 6894.757293168d;
        private const double Gallon = 3.785411784e-3;
        private const double Barrel = 42d * Gallon;
        private const double CubicFoot = Foot * Foot * Foot;
        private const double Horsepower = 745.69987158227d;
        private const double Sack = 94d * Pound;
        private const double Minute = 60d;
        private const double Degree = Math.PI / 180d;

        /// <summary>Radians.</summary>
        public static readonly Quantity Angle = new Quantity("deg", "deg",
            U("deg", Degree),
            U("rad", 1d));

        /// <summary>m².</summary>
        public static readonly Quantity Area = new Quantity("in2", "mm2",
            U("in2", Inch * Inch),
            U("ft2", Foot * Foot),
            U("mm2", 1e-6),
            U("cm2", 1e-4),
            U("m2", 1d));

        /// <summary>Volume per length, m³/m.</summary>
        public static readonly Quantity Capacity = new Quantity("bbl/ft", "m3/m",
            U("bbl/ft", Barrel / Foot),
            U("gal/ft", Gallon / Foot),
            U("ft3/ft", CubicFoot / Foot),
            U("m3/m", 1d),
            U("L/m", 1e-3));

        /// <summary>Mass per volume of a mixture, kg/m³.</summary>
        public static readonly Quantity Concentration = new Quantity("lb/bbl", "kg/m3",
            U("lb/bbl", Pound / Barrel),
            U("lb/gal", Pound / Gallon),
            U("kg/m3", 1d),
            U("g/L", 1d));

        /// <summary>kg/m³.</summary>
        public static readonly Quantity Density = new Quantity("lb/gal", "kg/m3",
            U("lb/gal", Pound / Gallon),
            U("lb/ft3", Pound / CubicFoot),
            U("kg/m3", 1d),
            U("g/cm3", 1000d));

        /// <summary>The diameters and walls of pipe, and other short lengths, m.</summary>
        public static readonly Quantity Diameter = new Quantity("in", "mm",
            U("in", Inch),
            U("mm", 1e-3),
            U("cm", 1e-2),
            U("m", 1d),
            U("ft", Foot));

        /// <summary>N.</summary>
        public static readonly Quantity Force = new Quantity("lbf", "kN",
            U("lbf", PoundForce),
            U("klbf", 1000d * PoundForce),
            U("N", 1d),
            U("daN", 10d),
            U("kN", 1000d),
            U("tf", 1000d * G));

        /// <summary>Pressure per depth, Pa/m.</summary>
        public static readonly Quantity Gradient = new Quantity("psi/ft", "kPa/m",
            U("psi/ft", Psi / Foot),
            U("kPa/m", 1000d),
            U("bar/m", 1e5),
            U("Pa/m", 1d));

        /// <summary>Depths and lengths of pipe, m.</summary>
        public static readonly Quantity Length = new Quantity("ft", "m",
            U("ft", Foot),
            U("m", 1d),
            U("km", 1000d),
            U("mi", Mile));

        /// <summary>Weight of pipe per length, kg/m.</summary>
        public static readonly Quantity LinearMass = new Quantity("lb/ft", "kg/m",
            U("lb/ft", Pound / Foot),
            U("kg/m", 1d));

        /// <summary>Proppant added per volume of clean fluid, kg/m³.</summary>
        public static readonly Quantity Loading = new Quantity("lb/gal", "kg/m3",
            U("lb/gal", Pound / Gallon),
            U("kg/m3", 1d),
            U("kg/L", 1000d));

        /// <summary>kg.</summary>
        public static readonly Quantity Mass = new Quantity("lb", "kg",
            U("lb", Pound),
            U("sack (94 lb)", Sack),
            U("kg", 1d),
            U("t", 1000d));

        /// <summary>kg/s.</summary>
        public static readonly Quantity MassRate = new Quantity("lb/min", "kg/min",
            U("lb/min", Pound / Minute),
            U("kg/min", 1d / Minute),
            U("kg/s", 1d),
            U("t/h", 1000d / 3600d));

        /// <summary>Volume of mix water per mass of cement, m³/kg.</summary>
        public static readonly Quantity MixWater = new Quantity("gal/sack", "m3/t",
            U("gal/sack", Gallon / Sack),
            U("m3/t", 1e-3),
            U("L/100 kg", 1e-5));

        /// <summary>A plain number, without a unit.</summary>
        public static readonly Quantity Number = new Quantity("", "",
            U("", 1d));

        /// <summary>Pump speed, strokes per minute in SI too.</summary>
        public static readonly Quantity PerMinute = new Quantity("spm", "spm",
            U("spm", 1d));

        /// <summary>Pump output, m³ per stroke.</summary>
        public static readonly Quantity PerStroke = new Quantity("bbl/stroke", "m3/stroke",
            U("bbl/stroke", Barrel),
            U("gal/stroke", Gallon),
            U("m3/stroke", 1d),
            U("L/stroke", 1e-3));

        /// <summary>A fraction: 15 % is 0.15.</summary>
        public static readonly Quantity Percent = new Quantity("%", "%",
            U("%", 0.01d));

        /// <summary>W.</summary>
        public static readonly Quantity Power = new Quantity("hp", "kW",
            U("hp", Horsepower),
            U("kW", 1000d),
            U("W", 1d));

        /// <summary>Pa.</summary>
        public static readonly Quantity Pressure = new Quantity("psi", "kPa",
            U("psi", Psi),
            U("kPa", 1000d),
            U("MPa", 1e6),
            U("bar", 1e5));

        /// <summary>m³/s.</summary>
        public static readonly Quantity Rate = new Quantity("bbl/min", "m3/min",
            U("bbl/min", Barrel / Minute),
            U("gal/min", Gallon / Minute),
            U("m3/min", 1d / Minute),
            U("L/min", 1e-3 / Minute));

        /// <summary>The strength of steel, Pa.</summary>
        public static readonly Quantity Stress = new Quantity("psi", "MPa",
            U("psi", Psi),
            U("ksi", 1000d * Psi),
            U("kPa", 1000d),
            U("MPa", 1e6));

        /// <summary>s.</summary>
        public static readonly Quantity Time = new Quantity("min", "min",
            U("s", 1d),
            U("min", Minute),
            U("h", 3600d));

        /// <summary>m/s.</summary>
        public static readonly Quantity Velocity = new Quantity("ft/min", "m/min",
            U("ft/min", Foot / Minute),
            U("ft/s", Foot),
            U("m/min", 1d / Minute),
            U("m/s", 1d),
            U("cm/s", 1e-2));

        /// <summary>Pa·s.</summary>
        public static readonly Quantity Viscosity = new Quantity("cP", "mPa.s",
            U("cP", 1e-3),
            U("mPa.s", 1e-3),
            U("Pa.s", 1d));

        /// <summary>m³.</summary>
        public static readonly Quantity Volume = new Quantity("bbl", "m3",
            U("bbl", Barrel),
            U("gal", Gallon),
            U("ft3", CubicFoot),
            U("m3", 1d),
            U("L", 1e-3));

        /// <summary>Volume of slurry per mass of cement, m³/kg.</summary>
        public static readonly Quantity Yield = new Quantity("ft3/sack", "m3/t",
            U("ft3/sack", CubicFoot / Sack),
            U("gal/sack", Gallon / Sack),
            U("m3/t", 1e-3),
            U("L/kg", 1e-3));

        private static Unit U(string name, double scale)
        {
            return new Unit(name, scale);
        }
    }
}
