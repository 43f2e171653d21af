using System.Collections.Generic;

namespace ZenraRo.Petroleum
{
    /// <summary>
    /// A unit a value can be shown in: its name and how many SI units one of
    /// it is.
    /// </summary>
    public sealed class Unit
    {
        /// <summary>What the unit is called, and what its drop down shows.</summary>
        public readonly string Name;
        private readonly double scale;

        public Unit(string name, double scale)
        {
            Name = name;
            this.scale = scale;
        }

        /// <summary>A value in this unit, in SI.</summary>
        public double ToSi(double value)
        {
            return value * scale;
        }

        /// <summary>A value in SI, in this unit.</summary>
        public double FromSi(double value)
        {
            return value / scale;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Something a value is an amount of: the units it can be shown in and
    /// its default unit in the oilfield and in the metric way of reckoning.
    /// </summary>
    public sealed class Quantity
    {
        /// <summary>
        /// The units in the order the drop down lists them. A single unit with
        /// an empty name makes a plain number, which gets no units box.
        /// </summary>
        public readonly Unit[] Units;
        public readonly Unit Oilfield;
        public readonly Unit Metric;

        public Quantity(string oilfield, string metric, params Unit[] units)
        {
            Units = units;
            Oilfield = Find(oilfield);
            Metric = Find(metric);
        }

        /// <summary>
        /// The unit of this name. The names asked for are fixed in the code, so
        /// one that is not here is a mistake in the code and throws.
        /// </summary>
        public Unit Find(string name)
        {
            foreach (Unit unit in Units)
                if (unit.Name == name)
                    return unit;
            // Not an ArgumentException: the petroleum window shows those as a message about the
            // inputs, and this is no fault of the inputs.
            throw new KeyNotFoundException("There is no unit named \"" + name + "\" here.");
        }
    }
}
