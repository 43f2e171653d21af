/*
 * Groups units under a name, with one dictionary from unit name to a numeric value and another to
 * its symbol; the constructor keeps the passed dictionaries themselves.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZenraRo {
    public class UnitCategory {
        public string Name { get; }
        public Dictionary<string, double> Units { get; }

        public Dictionary<string, string> UnitSymbols { get; }

        public UnitCategory(string name, Dictionary<string, double> units,
                Dictionary<string, string> unitSymbols) {
            Name = name;
            Units = units;
            UnitSymbols = unitSymbols;
        }
    }
}
