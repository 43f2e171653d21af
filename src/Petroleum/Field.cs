using System;
using System.Collections.Generic;

namespace ZenraRo.Petroleum
{
    /// <summary>
    /// A box a calculator reads or writes: its key, its label, the quantity
    /// it holds, an example value and the units it is shown in.
    /// </summary>
    public sealed class Field
    {
        /// <summary>
        /// Key names the value in Values; Label is what error text shows.
        /// </summary>
        public readonly string Key;
        public readonly string Label;
        public readonly Quantity Quantity;
        public double Example;
        public Unit Oilfield;
        public Unit Metric;
        public string[] Choices;
        public KeyValuePair<string, double>[] Presets;

        /// <summary>
        /// The part of a pipe this field is, and the group its rows are filed
        /// under.
        /// </summary>
        public string PipePart;
        public string PipeGroup;

        public Field(string key, string label, Quantity quantity, double example)
        {
            Key = key;
            Label = label;
            Quantity = quantity;
            Example = example;
            Oilfield = quantity.Oilfield;
            Metric = quantity.Metric;
        }

        /// <summary>How this is reckoned in when a box is not told otherwise.</summary>
        public Unit Default(bool metric)
        {
            return metric ? Metric : Oilfield;
        }

        /// <summary>
        /// The units in which this is reckoned in and out when the oilfield
        /// or the metric way of reckoning things is asked for.
        /// </summary>
        public Field In(string oilfield, string metric)
        {
            // Find is given a unit name, so this overrides the quantity's own default units.
            Oilfield = Quantity.Find(oilfield);
            Metric = Quantity.Find(metric);
            return this;
        }

        /// <summary>A drop down this box is on, instead of reading a number.</summary>
        public Field OneOf(params string[] choices)
        {
            Choices = choices;
            return this;
        }

        /// <summary>Values a box is commonly set to, named in the drop down.</summary>
        public Field Common(params object[] nameAndValue)
        {
            List<KeyValuePair<string, double>> presets = new List<KeyValuePair<string, double>>();
            for (int i = 0; i + 1 < nameAndValue.Length; i += 2)
            {
                presets.Add(new KeyValuePair<string, double>((string)nameAndValue[i], Convert.ToDouble(nameAndValue[i + 1])));
            }
            Presets = presets.ToArray();
            return this;
        }

        /// <summary>Values a box is commonly set to, already worked out.</summary>
        public Field Common(KeyValuePair<string, double>[] presets)
        {
            Presets = presets;
            return this;
        }

        /// <summary>
        /// Marks this as one of the fields the pipe calculators share, with
        /// the part of the pipe it is and the group it is filed under.
        /// </summary>
        public Field OfPipe(string part, string group = "pipe")
        {
            PipePart = part;
            PipeGroup = group;
            return this;
        }
    }

    /// <summary>The values a calculation is given and the values it gives back.</summary>
    public sealed class Values
    {
        private readonly Dictionary<string, double> values = new Dictionary<string, double>();

        /// <summary>A line of text a calculation may give back with its values; empty otherwise.</summary>
        public string Note = string.Empty;

        public double this[string key] {
            get {
                double value;
                // A missing key throws rather than reading as zero, so a calculation never runs on
                // a value it was not given.
                if (!values.TryGetValue(key, out value))
                {
                    throw new ArgumentException("A value is missing: " + key + ".");
                }
                return value;
            }
            set { values[key] = value; }
        }

        public bool Has(string key)
        {
            return values.ContainsKey(key);
        }

        /// <summary>A drop down is read to the whole numbered option it is.</summary>
        public int Choice(string key)
        {
            // Rounding lets a drop down's option number read back as 2.9999 still land on 3.
            return (int)Math.Round(this[key]);
        }
    }

    /// <summary>A calculator: the fields it reads, the fields it writes and the work between them.</summary>
    public sealed class Calculator
    {
        public readonly string Id;
        public readonly string Group;
        public readonly string Title;
        public readonly string Summary;
        public readonly Field[] Inputs;
        public readonly Field[] Outputs;
        public readonly string[] Basis;
        private readonly Action<Values, Values> work;

        public Calculator(string id, string group, string title, string summary,
            Field[] inputs, Field[] outputs, Action<Values, Values> work, params string[] basis)
        {
            Id = id;
            Group = group;
            Title = title;
            Summary = summary;
            Inputs = inputs;
            Outputs = outputs;
            Basis = basis;
            this.work = work;
        }

        /// <summary>Works the outputs out from the inputs, in SI units.</summary>
        public Values Calculate(Values inputs)
        {
            foreach (Field field in Inputs)
            {
                // Every input is checked as present and finite before work runs, so work may read
                // its inputs without testing them.
                if (!inputs.Has(field.Key))
                {
                    throw new ArgumentException(field.Label + " is missing.");
                }
                double value = inputs[field.Key];
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    throw new ArgumentException(field.Label + " is not a number.");
                }
            }

            Values results = new Values();
            work(inputs, results);
            foreach (Field field in Outputs)
            {
                // Every output must be written by work; one left out throws "A value is missing"
                // from the indexer.
                double value = results[field.Key];
                // NaN or infinity, as from a square root of a negative or a division by zero,
                // comes back as a message about the inputs.
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    throw new ArgumentException("These values give no " + field.Label.ToLowerInvariant() + ".");
                }
            }
            return results;
        }

        /// <summary>
        /// The inputs a calculator is first filled with, in SI units, except
        /// that a choice is told by which of its numbered options it is.
        /// </summary>
        public Values Example()
        {
            Values values = new Values();
            foreach (Field field in Inputs)
            {
                // A choice's example is its option number and is never converted; a number's
                // example is written in oilfield units and changed to SI here.
                values[field.Key] = field.Choices != null ? field.Example : field.Oilfield.ToSi(field.Example);
            }
            return values;
        }
    }
}
