/*
 * Builds a fixed catalogue of oilfield calculators and finds them by id. Each Calculator is given
 * an id, a group, a name, a description, its input and output fields, a compute method and lines
 * that explain the formula. Build runs once, when the static field All is initialised, and Find
 * scans that array. Each compute method reads its inputs from i by key, checks them with Need,
 * which throws ArgumentException with a readable message, and writes its declared output keys into
 * o, sometimes with a Note. The inline unit notes (kg/m3, m3/kg, N/m) show the arithmetic working
 * in SI values; it converts to psi only where the API collapse formulas need it.
 */
using ZenraRo.Engineering;
using System;
using System.Collections.Generic;

namespace ZenraRo.Petroleum
{
    /// <summary>
    /// The petroleum calculators.
    /// </summary>
    public static class Calculators
    {
        // The groups they appear under.
        public const string Volumes = "Volumes";
        /// <summary>
        /// The group labels are plain strings shared by every entry in a group. PressureGroup is
        /// also passed as the label of the pressure input of two calculators, so changing it
        /// changes those labels too.
        /// </summary>
        public const string PressureGroup = "Pressure";
        public const string Pipe = "Tubulars";
        public const string Pumps = "Pumps";
        public const string Cementing = "Cementing";
        public const string Stimulation = "Stimulation";
        public const string Fluids = "Fluids";

        /// <summary>
        /// Density of steel, kg/m3.
        /// </summary>
        public const double Steel = 7850d;

        /// <summary>
        /// Read only by the oil gravity calculator: specific gravity times this value is reported
        /// as the oil's density at 60 F.
        /// </summary>
        private const double WaterAt60F = 999.016;

        /// <summary>
        /// The value 30,000,000 is taken in the psi unit and turned into SI by ToSi, so it matches
        /// the SI inputs. It is read only inside the Stretch, Free Point and Buckling compute code,
        /// which runs after initialisation. Build itself does not use it, so its position before
        /// All does not matter to Build.
        /// </summary>
        public static readonly double SteelModulus = Q.Stress.Find("psi").ToSi(30e6d);

        /// <summary>
        /// Filled once, at type initialisation, so every caller shares the same array and the same
        /// Calculator objects. The array follows the order of the Add calls in Build, which are
        /// grouped by section.
        /// </summary>
        public static readonly Calculator[] All = Build();

        /// <summary>
        /// Linear scan over All that returns the first Calculator whose Id equals id under ordinary
        /// string equality. It returns null when none matches, so callers must check the result
        /// before using it.
        /// </summary>
        public static Calculator Find(string id)
        {
            foreach (Calculator c in All)
                if (c.Id == id)
                    return c;
            return null;
        }

        // Shorthands for an input field and an output field.
        private static Field In(string key, string label, Quantity quantity,
            double example)
        {
            // Input fields carry an example value, passed through to Field as given.
            return new Field(key, label, quantity, example);
        }

        private static Field Out(string key, string label, Quantity quantity)
        {
            // Output fields are computed, so 0 is passed where an input would carry its example.
            return new Field(key, label, quantity, 0d);
        }

        /// <summary>
        /// The only validation step used by the compute methods. When the condition is false it
        /// throws ArgumentException with the given message, and nothing after it runs. Outputs
        /// already assigned to o before a failing check, as in BalancedPlug, are not taken back
        /// here.
        /// </summary>
        private static void Need(bool fine, string otherwise)
        {
            if (!fine)
                throw new ArgumentException(otherwise);
        }

        private static double Circle(double diameter)
        {
            // Area of a circle from its diameter, pi / 4 x d squared. Every bore, capacity and
            // ring area in the calculators comes from it, and a ring is the difference of two
            // calls. Example: d = 0.1 gives 0.007854.
            return Math.PI / 4d * diameter * diameter;
        }

        /// <summary>
        /// Each Add passes, in order, an id, a group constant, a name, a description, the input
        /// fields, the output fields, the compute method and the lines of explanation. Short
        /// calculations are anonymous delegates; longer ones are the named methods further down.
        /// The keys given to In and Out must match the strings the compute method reads from i and
        /// writes to o, since values travel only by those keys.
        /// </summary>
        private static Calculator[] Build()
        {
            var all = new List<Calculator>();

            // ------------------------------------------------------------------
            // Volumes.
            // ------------------------------------------------------------------

            all.Add(new Calculator("petroCapacity", Volumes,
                "Pipe and Hole Capacity",
                "What a pipe, a casing or an open hole holds: per length, and over a length.",
                new[]
                {
                    In("id", "Inside diameter", Q.Diameter, 4.892d).OfPipe("id", "pipe"),
                    In("length", "Length", Q.Length, 10000d),
                },
                new[]
                {
                    Out("capacity", "Capacity", Q.Capacity),
                    Out("volume", "Volume", Q.Volume),
                },
                delegate(Values i, Values o)
                {
                    // A zero diameter is rejected but a zero length is allowed and gives zero
                    // volume. Example: inside diameter 0.1 and length 1000 give capacity 0.007854
                    // and volume 7.854.
                    Need(i["id"] > 0d && i["length"] >= 0d,
                        "The diameter has to be more than nothing, the length not less.");
                    o["capacity"] = Circle(i["id"]);
                    // Reads back the capacity just written to o, so the two assignments must stay
                    // in this order.
                    o["volume"] = o["capacity"] * i["length"];
                },
                new[]
                {
                    "Capacity = pi / 4 x inside diameter squared; volume = capacity x length.",
                    "In oilfield units: bbl/ft = ID squared / 1029.4, with the ID in inches.",
                    "Basis: geometry of a cylinder."
                }));

            all.Add(new Calculator("petroAnnulus", Volumes,
                "Annular Capacity",
                "The volume between a pipe and the hole or casing around it.",
                new[]
                {
                    In("outer", "Hole or casing inside diameter", Q.Diameter, 8.681d).OfPipe("id", "outer"),
                    In("inner", "Pipe outside diameter", Q.Diameter, 5.5d).OfPipe("od", "inner"),
                    In("length", "Length", Q.Length, 10000d),
                },
                new[]
                {
                    Out("capacity", "Annular capacity", Q.Capacity),
                    Out("volume", "Annular volume", Q.Volume),
                },
                delegate(Values i, Values o)
                {
                    // Together with the next check, this keeps the ring area positive: the pipe
                    // must have some size and the outer diameter must exceed it.
                    Need(i["inner"] > 0d && i["outer"] > i["inner"],
                        "The pipe has to be smaller than the hole or casing it is in.");
                    Need(i["length"] >= 0d, "The length cannot be less than nothing.");
                    // Ring area from two circle areas. Example: outer 0.2 and inner 0.1 give
                    // 0.031416 - 0.007854 = 0.023562 per unit length, and the volume multiplies
                    // that by the length.
                    o["capacity"] = Circle(i["outer"]) - Circle(i["inner"]);
                    o["volume"] = o["capacity"] * i["length"];
                },
                new[]
                {
                    "Annular capacity = pi / 4 x (hole diameter squared - pipe diameter squared).",
                    "In oilfield units: bbl/ft = (Dh squared - OD squared) / 1029.4, diameters in inches.",
                    "Basis: geometry of a ring."
                }));

            all.Add(new Calculator("petroDisplacement", Volumes,
                "Pipe Displacement",
                "The volume a string of pipe takes up in the fluid: its steel alone when it runs open, the whole pipe when its end is closed.",
                new[]
                {
                    In("od", "Outside diameter", Q.Diameter, 5d).OfPipe("od", "pipe"),
                    In("id", "Inside diameter", Q.Diameter, 4.276d).OfPipe("id", "pipe"),
                    In("length", "Length", Q.Length, 10000d),
                },
                new[]
                {
                    Out("open", "Displacement, open-ended", Q.Capacity),
                    Out("openVolume", "... over the length", Q.Volume),
                    Out("closed", "Displacement, closed-ended", Q.Capacity),
                    Out("closedVolume", "... over the length", Q.Volume),
                },
                delegate(Values i, Values o)
                {
                    // id > 0 and od > id keep the steel ring area positive; the length may be
                    // zero.
                    Need(i["id"] > 0d && i["od"] > i["id"],
                        "The outside diameter has to be larger than the inside diameter.");
                    Need(i["length"] >= 0d, "The length cannot be less than nothing.");
                    // Open-ended counts only the steel ring; closed-ended counts the whole outside
                    // circle. So closed minus open always equals Circle(id), the capacity of the
                    // bore. Each volume is its per-length value times the length.
                    o["open"] = Circle(i["od"]) - Circle(i["id"]);
                    o["openVolume"] = o["open"] * i["length"];
                    o["closed"] = Circle(i["od"]);
                    o["closedVolume"] = o["closed"] * i["length"];
                    o.Note = "The body of the pipe only: tool joints and couplings add to it.";
                },
                new[]
                {
                    "Open-ended: pi / 4 x (OD squared - ID squared). Closed-ended: pi / 4 x OD squared.",
                    "In oilfield units: bbl/ft = (OD squared - ID squared) / 1029.4, diameters in inches.",
                    "Basis: geometry."
                }));

            // Tank, defined below, does this computation. All four size inputs are asked for, but
            // each shape reads only some of them.
            all.Add(new Calculator("petroTank", Volumes,
                "Tank Volume",
                "The volume in a tank at a fluid level, and what the tank holds when full.",
                new[]
                {
                    In("shape", "Shape of the tank", Q.Number, 0d).OneOf("Rectangular",
                        "Cylinder, standing", "Cylinder, lying"),
                    In("length", "Length (rectangular or lying)", Q.Diameter, 20d).In("ft", "m"),
                    In("width", "Width, or diameter of a cylinder", Q.Diameter, 8d).In("ft", "m"),
                    In("height", "Height (rectangular or standing)", Q.Diameter, 8d).In("ft", "m"),
                    In("level", "Fluid level", Q.Diameter, 4d).In("ft", "m"),
                },
                new[]
                {
                    Out("volume", "Volume of fluid", Q.Volume),
                    Out("full", "Volume when full", Q.Volume),
                    Out("share", "Filled", Q.Percent),
                },
                Tank,
                new[]
                {
                    "Rectangular: length x width x level. Standing cylinder: pi / 4 x diameter squared x level.",
                    "Lying cylinder with flat ends: length x the area of the circle segment below the level.",
                    "Basis: geometry."
                }));

            // ------------------------------------------------------------------
            // Pressure.
            // ------------------------------------------------------------------

            all.Add(new Calculator("petroHydrostatic", PressureGroup,
                "Hydrostatic Pressure",
                "The pressure a column of fluid puts on its bottom.",
                new[]
                {
                    In("density", "Fluid density", Q.Density, 10d),
                    In("depth", "True vertical depth", Q.Length, 10000d),
                },
                new[]
                {
                    Out("pressure", "Hydrostatic pressure", Q.Pressure),
                    Out("gradient", "Pressure gradient", Q.Gradient),
                },
                delegate(Values i, Values o)
                {
                    // The density must be above zero; a zero depth is allowed and gives zero
                    // pressure.
                    Need(i["density"] > 0d && i["depth"] >= 0d,
                        "The density has to be more than nothing, the depth not less.");
                    // The gradient is density times Q.G, and the pressure is that gradient times
                    // the depth. The result is linear in both inputs, and the equivalent-density
                    // calculator below reverses the same two steps.
                    o["gradient"] = i["density"] * Q.G;
                    o["pressure"] = o["gradient"] * i["depth"];
                },
                new[]
                {
                    "Pressure = density x gravity x vertical depth.",
                    "In oilfield units: psi = 0.05195 x lb/gal x ft. The field rule of thumb rounds the factor to 0.052, which gives 0.1 % more.",
                    "Basis: hydrostatics."
                }));

            all.Add(new Calculator("petroEquivalent", PressureGroup,
                "Equivalent Fluid Density",
                "The fluid density that balances a pressure at a depth.",
                new[]
                {
                    In("pressure", PressureGroup, Q.Pressure, 5200d),
                    In("depth", "True vertical depth", Q.Length, 10000d),
                },
                new[]
                {
                    Out("density", "Equivalent density", Q.Density),
                    Out("gradient", "Pressure gradient", Q.Gradient),
                },
                delegate(Values i, Values o)
                {
                    // The depth must be above zero because it is the divisor of the gradient.
                    Need(i["depth"] > 0d && i["pressure"] >= 0d,
                        "The depth has to be more than nothing, the pressure not less.");
                    // The hydrostatic steps in reverse: pressure / depth gives the gradient, and
                    // dividing by Q.G gives the density. Feeding back the pressure and depth from
                    // the hydrostatic calculator returns its density.
                    o["gradient"] = i["pressure"] / i["depth"];
                    o["density"] = o["gradient"] / Q.G;
                },
                new[]
                {
                    "Density = pressure / (gravity x vertical depth).",
                    "In oilfield units: lb/gal = psi / (0.05195 x ft); the rule of thumb divides by 0.052.",
                    "Basis: hydrostatics."
                }));

            all.Add(new Calculator("petroBuoyancy", PressureGroup,
                "Buoyancy",
                "What a string of steel pipe weighs hanging in fluid.",
                new[]
                {
                    In("density", "Fluid density", Q.Density, 10d),
                    In("weight", "Weight of the pipe per length, in air", Q.LinearMass, 26d).OfPipe(
                        "weight", "pipe"),
                    In("length", "Length of the string", Q.Length, 10000d),
                },
                new[]
                {
                    Out("factor", "Buoyancy factor", Q.Number),
                    Out("buoyed", "Weight per length, in fluid", Q.LinearMass),
                    Out("air", "String weight in air", Q.Force),
                    Out("fluid", "String weight in fluid", Q.Force),
                },
                delegate(Values i, Values o)
                {
                    // density < Steel keeps the factor above 0, and density >= 0 keeps it at most
                    // 1.
                    Need(i["density"] >= 0d && i["density"] < Steel,
                        "The fluid has to be lighter than steel.");
                    Need(i["weight"] > 0d && i["length"] >= 0d,
                        "The weight has to be more than nothing, the length not less.");
                    // Example: a fluid of 1200 gives a factor of 1 - 1200 / 7850 = 0.8471. A
                    // weight of 40 per length in air then becomes 33.88 per length in fluid.
                    o["factor"] = 1d - i["density"] / Steel;
                    o["buoyed"] = i["weight"] * o["factor"];
                    // Weight per length times length times Q.G, so air and fluid are forces while
                    // buoyed stays a mass per length. Fluid scales that force by the same factor.
                    o["air"] = i["weight"] * i["length"] * Q.G;
                    o["fluid"] = o["air"] * o["factor"];
                    o.Note = "For a vertical string with the same fluid inside and outside.";
                },
                new[]
                {
                    "Buoyancy factor = 1 - fluid density / density of steel; weight in fluid = weight in air x factor.",
                    "In oilfield units: factor = (65.5 - lb/gal) / 65.5, steel being 65.5 lb/gal (7850 kg/m3).",
                    "Basis: Archimedes' principle."
                }));

            all.Add(new Calculator("petroKill", PressureGroup,
                "Kill Sheet",
                "After a kick is shut in: the formation pressure, the fluid density that balances it, and the circulating pressures of the kill.",
                new[]
                {
                    In("sidpp", "Shut-in drill pipe pressure", Q.Pressure, 500d),
                    In("density", "Fluid density in the well", Q.Density, 10d),
                    In("depth", "True vertical depth", Q.Length, 10000d),
                    In("slow", "Slow pump rate pressure", Q.Pressure, 800d),
                },
                new[]
                {
                    Out("formation", "Formation pressure", Q.Pressure),
                    Out("kill", "Kill fluid density", Q.Density),
                    Out("initial", "Initial circulating pressure", Q.Pressure),
                    Out("final", "Final circulating pressure", Q.Pressure),
                },
                delegate(Values i, Values o)
                {
                    // Depth and density must be above zero because both divide in the kill density
                    // and the final circulating pressure.
                    Need(i["density"] > 0d && i["depth"] > 0d,
                        "The density and the depth have to be more than nothing.");
                    Need(i["sidpp"] >= 0d && i["slow"] >= 0d, "The pressures cannot be less than nothing.");
                    // The shut-in drill pipe pressure is added to the hydrostatic of the present
                    // fluid over the depth, as in the hydrostatic calculator.
                    o["formation"] = i["sidpp"] + i["density"] * Q.G * i["depth"];
                    // Adds to the present density the density increase whose column over the depth
                    // equals sidpp. With that fluid in the well, the formation is balanced with no
                    // shut-in pressure. A sidpp of zero leaves the kill density equal to the
                    // present one.
                    o["kill"] = i["density"] + i["sidpp"] / (Q.G * i["depth"]);
                    // Example: sidpp 500 and slow pump pressure 800 give an initial circulating
                    // pressure of 1300.
                    o["initial"] = i["sidpp"] + i["slow"];
                    // Scales the slow pump pressure by kill density / present density. Example: if
                    // the kill density is 1.1 times the present one, 800 becomes 880.
                    o["final"] = i["slow"] * o["kill"] / i["density"];
                    o.Note = "No safety margin is included.";
                },
                new[]
                {
                    "Formation pressure = shut-in drill pipe pressure + hydrostatic pressure of the fluid in the pipe.",
                    "Kill density = present density + shut-in pressure / (gravity x depth). Initial circulating pressure = shut-in pressure + slow pump pressure. Final = slow pump pressure x kill density / present density.",
                    "Basis: the standard well-control kill sheet (driller's and wait-and-weight methods)."
                }));

            // ------------------------------------------------------------------
            // Tubulars.
            // ------------------------------------------------------------------

            all.Add(new Calculator("petroPipe", Calculators.Pipe,
                "Pipe Properties",
                "Dimensions, weight, volumes and the API strengths of a casing, a tubing or any pipe.",
                new[]
                {
                    In("od", "Outside diameter", Q.Diameter, 7d).OfPipe("od", "pipe"),
                    In("wall", "Wall thickness", Q.Diameter, 0.362).OfPipe("wall", "pipe"),
                    In("yield", "Minimum yield strength", Q.Stress, 80000d).Common(Tubulars.Grades),
                },
                new[]
                {
                    Out("id", "Inside diameter", Q.Diameter),
                    Out("slenderness", "Diameter / wall", Q.Number),
                    Out("area", "Cross-section of the steel", Q.Area),
                    Out("weight", "Plain-end weight", Q.LinearMass),
                    Out("capacity", "Capacity", Q.Capacity),
                    Out("displacement", "Displacement of the steel", Q.Capacity),
                    Out("burst", "Internal yield (burst) pressure", Q.Pressure),
                    Out("collapse", "Collapse pressure", Q.Pressure),
                    Out("tension", "Pipe body yield strength", Q.Force),
                },
                PipeProperties,
                new[]
                {
                    "Burst = 0.875 x 2 x yield strength x wall / diameter (the 0.875 allows for the thinnest wall API accepts).",
                    "Collapse: the four API formulas (yield, plastic, transition, elastic); which one applies depends on diameter / wall and on the yield strength.",
                    "Pipe body yield = yield strength x cross-section of the steel. Plain-end weight in lb/ft = 10.69 x (D - t) x t, inches.",
                    "Basis: API Bulletin 5C3, formulas and calculations for casing, tubing, drill pipe and line pipe properties. API rounds its published ratings to 10 psi and 1000 lbf; no axial load or internal pressure is taken into account for collapse."
                }));

            // The free point calculator further down solves the same Hooke's-law relation for
            // length.
            all.Add(new Calculator("petroStretch", Calculators.Pipe,
                "Pipe Stretch",
                "How much a length of free pipe stretches under a pull.",
                new[]
                {
                    In("pull", "Pull", Q.Force, 30000d),
                    In("length", "Length of free pipe", Q.Length, 8000d),
                    In("od", "Outside diameter", Q.Diameter, 2.875d).OfPipe("od", "pipe"),
                    In("id", "Inside diameter", Q.Diameter, 2.441d).OfPipe("id", "pipe"),
                },
                new[]
                {
                    Out("stretch", "Stretch", Q.Diameter),
                    Out("area", "Cross-section of the steel", Q.Area),
                },
                delegate(Values i, Values o)
                {
                    // These checks keep the steel area positive, so the division by SteelModulus x
                    // area is defined.
                    Need(i["id"] > 0d && i["od"] > i["id"],
                        "The outside diameter has to be larger than the inside diameter.");
                    Need(i["length"] >= 0d, "The length cannot be less than nothing.");
                    o["area"] = Circle(i["od"]) - Circle(i["id"]);
                    // Stretch = pull x length / (SteelModulus x steel area). It is linear in both
                    // pull and length, and a zero length gives zero stretch.
                    o["stretch"] = i["pull"] * i["length"] / (SteelModulus * o["area"]);
                    o.Note = "Within the elastic range of the steel, without friction, buoyancy or temperature.";
                },
                new[]
                {
                    "Stretch = pull x length / (modulus of elasticity x cross-section of the steel).",
                    "In oilfield units: inches = lbf x ft x 12 / (30,000,000 x in2).",
                    "Basis: Hooke's law, with 30 million psi for steel."
                }));

            all.Add(new Calculator("petroFreePoint", Calculators.Pipe,
                "Free Point",
                "From the stretch a pull gives: how much of a stuck string is free.",
                new[]
                {
                    In("stretch", "Stretch", Q.Diameter, 24d),
                    In("pull", "Pull that gave it", Q.Force, 30000d),
                    In("od", "Outside diameter", Q.Diameter, 2.875d).OfPipe("od", "pipe"),
                    In("id", "Inside diameter", Q.Diameter, 2.441d).OfPipe("id", "pipe"),
                },
                new[]
                {
                    Out("length", "Length of free pipe", Q.Length),
                    Out("area", "Cross-section of the steel", Q.Area),
                },
                delegate(Values i, Values o)
                {
                    // A positive steel area and a pull above zero keep both divisions in the
                    // formula defined.
                    Need(i["id"] > 0d && i["od"] > i["id"],
                        "The outside diameter has to be larger than the inside diameter.");
                    Need(i["pull"] > 0d && i["stretch"] >= 0d,
                        "The pull has to be more than nothing, the stretch not less.");
                    o["area"] = Circle(i["od"]) - Circle(i["id"]);
                    // The stretch formula solved for length. Feeding in a stretch from the stretch
                    // calculator, with the same pull and pipe, returns that calculator's length.
                    o["length"] = i["stretch"] * SteelModulus * o["area"] / i["pull"];
                    o.Note = "The pull is the difference between two pulls, both above the weight of the string; the stretch is what that difference added.";
                },
                new[]
                {
                    "Free length = stretch x modulus of elasticity x cross-section of the steel / pull.",
                    "In oilfield units: ft = inches x 30,000,000 x in2 / (12 x lbf), or 735,294 x inches x lb/ft / lbf with the plain-end weight.",
                    "Basis: Hooke's law, with 30 million psi for steel."
                }));

            // ------------------------------------------------------------------
            // Buckling.
            // ------------------------------------------------------------------

            all.Add(new Calculator("petroBuckling", Calculators.Pipe,
                "Critical Buckling Force",
                "The compression at which a pipe lying in an inclined hole starts to buckle, and a hanging pipe in a vertical one.",
                new[]
                {
                    In("od", "Pipe outside diameter", Q.Diameter, 2.875d).OfPipe("od", "pipe"),
                    In("id", "Pipe inside diameter", Q.Diameter, 2.441d).OfPipe("id", "pipe"),
                    In("hole", "Hole or casing inside diameter", Q.Diameter, 6.276d).OfPipe("id", "outer"),
                    In("angle", "Inclination from vertical", Q.Angle, 60d),
                    In("density", "Fluid density", Q.Density, 8.6d),
                },
                new[]
                {
                    Out("weight", "Weight per length, in fluid", Q.LinearMass),
                    Out("sinusoidal", "Buckling starts (sinusoidal)", Q.Force),
                    Out("helicalFrom", "Helical buckling possible from", Q.Force),
                    Out("helical", "Helical buckling from", Q.Force),
                    Out("vertical", "In a vertical hole, buckling starts at", Q.Force),
                },
                Buckling,
                new[]
                {
                    "Inclined hole: F = 2 x square root of (E x I x w x sin(inclination) / r), with I the moment of inertia of the pipe, w its weight per length in fluid and r the radial clearance to the hole.",
                    "Helical buckling becomes possible at 1.41 x F and is the only stable shape above 2.83 x F.",
                    "Vertical hole: F = 1.94 x cube root of (E x I x w squared).",
                    "Basis: Dawson and Paslay (1984) for the inclined hole; Chen, Lin and Cheatham (1990) and Mitchell for the helical range; Lubinski (1950) for the vertical hole."
                }));

            // ------------------------------------------------------------------
            // Pumps.
            // ------------------------------------------------------------------

            all.Add(new Calculator("petroPump", Pumps,
                "Pump Output",
                "What a triplex or a duplex pump delivers per stroke and per minute.",
                new[]
                {
                    In("kind", "Kind of pump", Q.Number, 0d).OneOf("Triplex, single-acting",
                        "Duplex, double-acting"),
                    In("liner", "Liner diameter", Q.Diameter, 6d),
                    In("stroke", "Stroke length", Q.Diameter, 12d),
                    In("rod", "Rod diameter (duplex only)", Q.Diameter, 2d),
                    In("efficiency", "Volumetric efficiency", Q.Percent, 95d),
                    In("speed", "Pump speed, strokes", Q.PerMinute, 60d),
                },
                new[]
                {
                    Out("output", "Output per stroke", Q.PerStroke),
                    Out("rate", "Pump rate", Q.Rate),
                },
                delegate(Values i, Values o)
                {
                    // The liner and the stroke must be above zero. A zero speed is allowed and
                    // gives a zero rate.
                    Need(i["liner"] > 0d && i["stroke"] > 0d, "The liner and the stroke have to be more than nothing.");
                    // The efficiency is compared with 1, so this percent field reaches the code as
                    // a fraction: 95 % arrives as 0.95.
                    Need(i["efficiency"] > 0d && i["efficiency"] <= 1d, "The efficiency is between 0 and 100 %.");
                    Need(i["speed"] >= 0d, "The pump speed cannot be less than nothing.");
                    // Choice 0 is the triplex. Any other choice takes the duplex branch.
                    if (i.Choice("kind") == 0)
                    {
                        // Three single-acting cylinders, each sweeping the liner area over the
                        // stroke. Example: liner 0.1524 (area 0.018242), stroke 0.3048, efficiency
                        // 0.95: 3 x 0.018242 x 0.3048 x 0.95 = 0.01585 per stroke.
                        o["output"] = 3d * Circle(i["liner"]) * i["stroke"] * i["efficiency"];
                    }
                    else
                    {
                        // The rod is checked only here because only this branch reads it. A zero
                        // rod is accepted.
                        Need(i["rod"] >= 0d && i["rod"] < i["liner"], "The rod has to be thinner than the liner.");
                        // Two double-acting cylinders: each stroke sweeps the full liner area one
                        // way and the liner area minus the rod area the other way, hence 2 x (2 x
                        // liner area - rod area).
                        o["output"] = 2d * (2d * Circle(i["liner"]) - Circle(i["rod"])) * i["stroke"] * i["efficiency"];
                    }
                    // Dividing by 60 treats speed as strokes per minute, so the rate is output per
                    // second. Strokes and Time uses the same convention.
                    o["rate"] = o["output"] * i["speed"] / 60d;
                },
                new[]
                {
                    "Triplex, single-acting: 3 x pi / 4 x liner squared x stroke x efficiency.",
                    "Duplex, double-acting: 2 x pi / 4 x (2 x liner squared - rod squared) x stroke x efficiency.",
                    "In oilfield units: bbl/stroke = 0.000243 x liner squared x stroke (triplex), 0.000162 x (2 x liner squared - rod squared) x stroke (duplex), inches.",
                    "Basis: geometry of the pump."
                }));

            all.Add(new Calculator("petroStrokes", Pumps,
                "Strokes and Time",
                "How many strokes, and how long, it takes to pump a volume.",
                new[]
                {
                    In("volume", "Volume to pump", Q.Volume, 500d),
                    In("output", "Pump output per stroke", Q.PerStroke, 0.1d),
                    In("speed", "Pump speed, strokes", Q.PerMinute, 60d),
                },
                new[]
                {
                    Out("strokes", "Strokes", Q.Number),
                    Out("time", "Time", Q.Time),
                    Out("rate", "Pump rate", Q.Rate),
                },
                delegate(Values i, Values o)
                {
                    // Output and speed must be above zero because both are divisors below. A zero
                    // volume gives zero strokes and zero time.
                    Need(i["output"] > 0d && i["speed"] > 0d, "The pump output and speed have to be more than nothing.");
                    Need(i["volume"] >= 0d, "The volume cannot be less than nothing.");
                    o["strokes"] = i["volume"] / i["output"];
                    // Under that convention, strokes / speed is in minutes and the factor 60 turns
                    // it into seconds. Example: volume 500 and output 0.1 give 5000 strokes; at 60
                    // per minute that is 83.3 minutes, stored as 5000.
                    o["time"] = o["strokes"] / i["speed"] * 60d;
                    o["rate"] = i["output"] * i["speed"] / 60d;
                },
                new[]
                {
                    "Strokes = volume / output per stroke; time = strokes / strokes per minute.",
                    "Basis: arithmetic."
                }));

            all.Add(new Calculator("petroPower", Pumps,
                "Hydraulic Power",
                "The power a pump puts into the fluid at a pressure and a rate.",
                new[]
                {
                    In("pressure", PressureGroup, Q.Pressure, 5000d),
                    In("rate", "Rate", Q.Rate, 20d),
                },
                new[]
                {
                    Out("power", "Hydraulic power", Q.Power),
                },
                delegate(Values i, Values o)
                {
                    Need(i["pressure"] >= 0d && i["rate"] >= 0d, "Pressure and rate cannot be less than nothing.");
                    // Pressure times volumetric rate; in SI units, pascals times cubic metres per
                    // second give watts. A zero for either input gives zero power.
                    o["power"] = i["pressure"] * i["rate"];
                },
                new[]
                {
                    "Power = pressure x rate.",
                    "In oilfield units: hp = psi x bbl/min / 40.8 = psi x gal/min / 1714.",
                    "Basis: definition of hydraulic power."
                }));

            // ------------------------------------------------------------------
            // Cementing.
            // ------------------------------------------------------------------

            all.Add(new Calculator("petroCement", Cementing,
                "Cement Slurry",
                "Density, yield and mix water of a slurry of cement and water, with one additive if wanted, and the cement for a volume of it.",
                new[]
                {
                    In("cement", "Specific gravity of the cement", Q.Number, 3.14d),
                    In("water", "Mix water, by weight of cement", Q.Percent, 44d).Common(
                        "Class A or B (46 %)", 46,
                        "Class C (56 %)", 56,
                        "Class G (44 %)", 44,
                        "Class H (38 %)", 38),
                    In("additive", "Additive, by weight of cement", Q.Percent, 0d),
                    In("additiveGravity", "Specific gravity of the additive", Q.Number, 2.65d),
                    In("waterDensity", "Density of the mix water", Q.Density, 8.33d),
                    In("volume", "Slurry wanted", Q.Volume, 100d),
                },
                new[]
                {
                    Out("density", "Slurry density", Q.Density),
                    Out("yield", "Slurry yield", Q.Yield),
                    Out("mixWater", "Mix water", Q.MixWater),
                    Out("mass", "Cement for the slurry wanted", Q.Mass).In("sack (94 lb)", "t"),
                    Out("waterVolume", "Mix water for it", Q.Volume),
                },
                CementSlurry,
                new[]
                {
                    "For one unit of cement by weight: the volumes of cement, water and additive are their weights divided by their densities and are added up; slurry density = total weight / total volume; yield = total volume per weight of cement.",
                    "A sack of cement is 94 lb. Portland cement has a specific gravity of about 3.14.",
                    "Basis: absolute-volume balance; the water requirements are those of API Specification 10A for neat cement of each class."
                }));

            all.Add(new Calculator("petroPlug", Cementing,
                "Balanced Plug",
                "A cement plug set through open-ended pipe: the slurry, the spacer behind it and the displacement that leave the plug balanced.",
                new[]
                {
                    In("hole", "Hole or casing inside diameter", Q.Diameter, 8.5d).OfPipe("id", "outer"),
                    In("od", "Pipe outside diameter", Q.Diameter, 3.5d).OfPipe("od", "pipe"),
                    In("id", "Pipe inside diameter", Q.Diameter, 2.992d).OfPipe("id", "pipe"),
                    In("plug", "Length of the plug wanted", Q.Length, 500d),
                    In("ahead", "Spacer ahead of the cement", Q.Volume, 20d),
                    In("depth", "Depth of the bottom of the plug", Q.Length, 8000d),
                },
                new[]
                {
                    Out("slurry", "Slurry volume", Q.Volume),
                    Out("height", "Height of the plug with the pipe in", Q.Length),
                    Out("behind", "Spacer behind the cement", Q.Volume),
                    Out("displacement", "Displacement volume", Q.Volume),
                    Out("topWithPipe", "Top of cement with the pipe in", Q.Length),
                    Out("top", "Top of the plug after pulling out", Q.Length),
                },
                BalancedPlug,
                new[]
                {
                    "Slurry = capacity of the hole x length of the plug. With the pipe in, the slurry stands in the annulus and in the pipe: height = slurry / (annular capacity + pipe capacity).",
                    "Spacer behind = spacer ahead x pipe capacity / annular capacity, so that both columns of spacer are equally high.",
                    "Displacement = pipe capacity x (depth - height of the plug - height of the spacer): the fluid that pushes cement and spacer to balance.",
                    "Basis: volume balance of a balanced plug, as in the standard cementing handbooks. The steel of the pipe is left out; in practice one under-displaces slightly."
                }));

            // ------------------------------------------------------------------
            // Stimulation.
            // ------------------------------------------------------------------

            all.Add(new Calculator("petroPerforations", Stimulation,
                "Perforation Friction",
                "The pressure lost in pushing a fluid through the perforations.",
                new[]
                {
                    In("rate", "Rate", Q.Rate, 20d),
                    In("density", "Fluid density", Q.Density, 8.5d),
                    In("count", "Open perforations", Q.Number, 40d),
                    In("diameter", "Perforation diameter", Q.Diameter, 0.42d),
                    In("discharge", "Discharge coefficient", Q.Number, 0.85d).Common(
                        "New, sharp-edged holes (0.6)", 0.6d,
                        "Holes rounded by sand (0.85)", 0.85d,
                        "Fully eroded (0.95)", 0.95d),
                },
                new[]
                {
                    Out("drop", "Pressure drop", Q.Pressure),
                    Out("velocity", "Velocity in a perforation", Q.Velocity).In("ft/s", "m/s"),
                },
                delegate(Values i, Values o)
                {
                    // count is a double and only needs to be at least 1, so the division by count
                    // x area below is never by zero.
                    Need(i["count"] >= 1d && i["diameter"] > 0d, "There has to be at least one perforation, with a diameter.");
                    Need(i["discharge"] > 0d && i["discharge"] <= 1d, "The discharge coefficient is between 0 and 1.");
                    Need(i["rate"] >= 0d && i["density"] > 0d, "The rate cannot be less than nothing; the density has to be more.");
                    // The mean jet velocity is the rate shared over the total open area. Example:
                    // rate 0.05, 40 holes of 0.01: 0.05 / (40 x 0.00007854) = 15.92.
                    o["velocity"] = i["rate"] / (i["count"] * Circle(i["diameter"]));
                    // Orifice equation. Continuing the example with density 1000 and discharge
                    // 0.85: 1000 x 15.92 squared / (2 x 0.7225) = about 175,300. The drop grows
                    // with the square of the rate, and a lower discharge coefficient raises it.
                    o["drop"] = i["density"] * o["velocity"] * o["velocity"] /
                        (2d * i["discharge"] * i["discharge"]);
                },
                new[]
                {
                    "Pressure drop = density x velocity squared / (2 x discharge coefficient squared), the velocity being rate / (number x area of one perforation).",
                    "In oilfield units: psi = 0.2369 x (bbl/min) squared x lb/gal / (Cd squared x N squared x d to the fourth), d in inches.",
                    "Basis: flow through an orifice (Bernoulli)."
                }));

            all.Add(new Calculator("petroProppant", Stimulation,
                "Proppant Slurry",
                "What adding proppant does to a fracturing fluid: slurry density, slurry volume and the rates at the blender.",
                new[]
                {
                    In("density", "Density of the clean fluid", Q.Density, 8.33d),
                    In("added", "Proppant added", Q.Loading, 4d),
                    In("gravity", "Specific gravity of the proppant", Q.Number, 2.65d).Common(
                        "Sand (2.65)", 2.65d,
                        "Resin-coated sand (2.55)", 2.55d,
                        "Intermediate ceramic (3.2)", 3.2d,
                        "Sintered bauxite (3.5)", 3.5d),
                    In("clean", "Clean fluid rate", Q.Rate, 30d),
                },
                new[]
                {
                    Out("slurry", "Slurry density", Q.Density),
                    Out("factor", "Slurry volume per clean volume", Q.Number),
                    Out("inSlurry", "Proppant per volume of slurry", Q.Concentration).In("lb/gal", "kg/m3"),
                    Out("slurryRate", "Slurry rate", Q.Rate),
                    Out("proppantRate", "Proppant rate", Q.MassRate),
                },
                delegate(Values i, Values o)
                {
                    Need(i["density"] > 0d && i["gravity"] > 0d, "The densities have to be more than nothing.");
                    Need(i["added"] >= 0d && i["clean"] >= 0d,
                        "The proppant added and the rate cannot be less than nothing.");
                    // Specific gravity times 1000 turns the proppant's gravity into a density in
                    // kg/m3, taking water as 1000.
                    double materialDensity = i["gravity"] * 1000d;
                    // The proppant adds added / materialDensity of volume for each unit of clean
                    // fluid. Example: added 530 with gravity 2.65 (2650) adds 0.2, so the factor
                    // is 1.2.
                    o["factor"] = 1d + i["added"] / materialDensity;
                    // Mass of fluid plus proppant, over the grown volume. Continuing: clean fluid
                    // 1000 gives (1000 + 530) / 1.2 = 1275, and inSlurry below is 530 / 1.2 =
                    // 441.7.
                    o["slurry"] = (i["density"] + i["added"]) / o["factor"];
                    o["inSlurry"] = i["added"] / o["factor"];
                    o["slurryRate"] = i["clean"] * o["factor"];
                    // Proppant mass per clean volume times the clean rate gives proppant mass per
                    // time. The slurry rate, by contrast, grows by the factor.
                    o["proppantRate"] = i["added"] * i["clean"];
                },
                new[]
                {
                    "Each weight of proppant takes up weight / (its specific gravity x density of water) of volume. Slurry volume = clean volume x (1 + proppant added / proppant density); slurry density = (fluid density + proppant added) / that factor.",
                    "In oilfield units, sand of 2.65 takes up 0.0456 gal per lb.",
                    "Basis: absolute-volume balance."
                }));

            all.Add(new Calculator("petroSettling", Stimulation,
                "Proppant Settling",
                "How fast a single grain sinks in a still fluid.",
                new[]
                {
                    In("diameter", "Grain diameter", Q.Diameter, 0.0248d).Common(
                        "16/30 mesh (0.035 in)", 0.035d,
                        "20/40 mesh (0.0248 in)", 0.0248d,
                        "30/50 mesh (0.0176 in)", 0.0176d,
                        "40/70 mesh (0.0124 in)", 0.0124d,
                        "100 mesh (0.0059 in)", 0.0059d),
                    In("gravity", "Specific gravity of the grain", Q.Number, 2.65d).Common(
                        "Sand (2.65)", 2.65d,
                        "Resin-coated sand (2.55)", 2.55d,
                        "Intermediate ceramic (3.2)", 3.2d,
                        "Sintered bauxite (3.5)", 3.5d),
                    In("density", "Fluid density", Q.Density, 8.33d),
                    In("viscosity", "Fluid viscosity", Q.Viscosity, 1d),
                },
                new[]
                {
                    Out("stokes", "Settling rate by Stokes' law", Q.Velocity),
                    Out("rate", "Settling rate, drag allowed for", Q.Velocity),
                    Out("reynolds", "Reynolds number of the grain", Q.Number),
                },
                Settling,
                new[]
                {
                    "Stokes' law: rate = gravity x diameter squared x (grain density - fluid density) / (18 x viscosity). It holds while the Reynolds number of the grain stays below about 1.",
                    "Above that the drag of the fluid slows the grain more; the second rate uses the drag coefficient 24 / Re x (1 + 0.15 x Re to the 0.687).",
                    "Basis: Stokes (1851); Schiller and Naumann (1933) for the drag. One grain in a still, Newtonian fluid: crowding, walls and gelled fluids make the real rate lower. The mesh sizes stand for the middle of their sieve range."
                }));

            all.Add(new Calculator("petroSandPlug", Stimulation,
                "Sand Plug",
                "The sand it takes to fill a length of casing.",
                new[]
                {
                    In("id", "Casing inside diameter", Q.Diameter, 4.892d).OfPipe("id", "pipe"),
                    In("height", "Height of the plug", Q.Length, 50d),
                    In("bulk", "Bulk density of the sand", Q.Density, 100d).In("lb/ft3", "kg/m3"),
                },
                new[]
                {
                    Out("mass", "Sand", Q.Mass),
                    Out("perLength", "Sand per length of casing", Q.LinearMass),
                    Out("volume", "Volume filled", Q.Volume),
                },
                delegate(Values i, Values o)
                {
                    Need(i["id"] > 0d && i["bulk"] > 0d, "The diameter and the bulk density have to be more than nothing.");
                    Need(i["height"] >= 0d, "The height cannot be less than nothing.");
                    // Capacity of the casing per length times the bulk density gives mass per
                    // length of casing. The mass is that times the height, which equals the filled
                    // volume times the bulk density.
                    o["perLength"] = Circle(i["id"]) * i["bulk"];
                    o["volume"] = Circle(i["id"]) * i["height"];
                    o["mass"] = o["perLength"] * i["height"];
                    o.Note = "The bulk density is that of the settled sand with its pores, about 100 lb/ft3 for frac sand.";
                },
                new[]
                {
                    "Sand = capacity of the casing x height x bulk density of the settled sand.",
                    "Basis: geometry."
                }));

            // ------------------------------------------------------------------
            // Fluids.
            // ------------------------------------------------------------------

            all.Add(new Calculator("petroOilGravity", Fluids,
                "Oil Gravity",
                "Between API gravity and specific gravity, with the density and the pressure gradient of the oil.",
                new[]
                {
                    In("given", "What is given", Q.Number, 0d).OneOf("API gravity", "Specific gravity"),
                    In("value", "Its value", Q.Number, 35d),
                },
                new[]
                {
                    Out("api", "API gravity", Q.Number),
                    Out("gravity", "Specific gravity (60 F / 60 F)", Q.Number),
                    Out("density", "Density at 60 F", Q.Density),
                    Out("gradient", "Pressure gradient", Q.Gradient),
                },
                delegate(Values i, Values o)
                {
                    // Choice 0 converts from API gravity; any other choice takes the value as a
                    // specific gravity. Example: API 35 gives 141.5 / 166.5 = 0.8498.
                    double specific = i.Choice("given") == 0
                        ? 141.5d / (131.5d + i["value"])
                        : i["value"];
                    // The check follows the conversion. An API value at or below -131.5 produces a
                    // non-positive or infinite specific gravity without throwing, and is then
                    // rejected here.
                    Need(i.Choice("given") == 1 || i["value"] > -131.5d,
                        "There is no oil of that API gravity.");
                    Need(specific > 0d, "The specific gravity has to be more than nothing.");
                    o["gravity"] = specific;
                    // The API gravity is always recomputed from the specific gravity, so whichever
                    // value was given, both outputs agree. Continuing: 0.8498 gives back 35, and
                    // the density is 0.8498 x 999.016 = 849.0.
                    o["api"] = 141.5d / specific - 131.5d;
                    o["density"] = specific * WaterAt60F;
                    // Density times Q.G, as in the hydrostatic calculator, gives pressure per
                    // depth.
                    o["gradient"] = o["density"] * Q.G;
                },
                new[]
                {
                    "Specific gravity = 141.5 / (131.5 + API gravity), both at 60 F and relative to water at 60 F.",
                    "The gradient of fresh water is 0.433 psi/ft; that of the oil is 0.433 x its specific gravity.",
                    "Basis: the definition of API gravity."
                }));

            all.Add(new Calculator("petroAcid", Fluids,
                "HCl Dilution",
                "The concentrated acid and the water for a volume of weaker hydrochloric acid.",
                new[]
                {
                    In("volume", "Acid wanted", Q.Volume, 1000d).In("gal", "m3"),
                    In("strength", "Its strength, by weight", Q.Percent, 15d),
                    In("stock", "Strength of the concentrated acid", Q.Percent, 31.45d).Common(
                        "20 Baume (31.45 %)", 31.45d,
                        "22 Baume (35.2 %)", 35.2d,
                        "28 %", 28,
                        "36 %", 36),
                },
                new[]
                {
                    Out("acid", "Concentrated acid", Q.Volume).In("gal", "m3"),
                    Out("water", "Water", Q.Volume).In("gal", "m3"),
                    Out("density", "Density of the acid wanted", Q.Density),
                    Out("stockDensity", "Density of the concentrated acid", Q.Density),
                },
                delegate(Values i, Values o)
                {
                    double wanted = i["strength"] * 100d;     // percent
                    double stock = i["stock"] * 100d;         // percent
                    // With stock > wanted > 0, the concentrated acid carries less mass than the
                    // acid wanted, so the water worked out below stays positive.
                    Need(wanted > 0d && stock > wanted,
                        "The concentrated acid has to be stronger than the acid wanted.");
                    Need(i["volume"] >= 0d, "The volume cannot be less than nothing.");
                    // DensityAt receives percent values, which is why both strengths were
                    // multiplied by 100 above.
                    o["density"] = Solution.HydrochloricAcid.DensityAt(wanted);
                    o["stockDensity"] = Solution.HydrochloricAcid.DensityAt(stock);
                    // Mass balance: the HCl in the acid wanted comes from the
                    // concentrated acid, and the water is what is left over.
                    o["acid"] = i["volume"] * wanted * o["density"] / (stock * o["stockDensity"]);
                    // The mass left after the concentrated acid, divided by 998.2 as the density
                    // of the water. Example with DensityAt giving 1070 and 1160, strengths 15 and
                    // 31.45, volume 1: acid = 15 x 1070 / (31.45 x 1160) = 0.440, water = (1070 -
                    // 0.440 x 1160) / 998.2 = 0.561.
                    o["water"] = (i["volume"] * o["density"] - o["acid"] * o["stockDensity"]) / 998.2;
                    o.Note = "Acid and water do not add up to the volume wanted exactly: the mixture shrinks a little. Add the acid to the water.";
                },
                new[]
                {
                    "The hydrogen chloride in the acid wanted comes from the concentrated acid: its volume = volume wanted x (strength x density) of the acid wanted / (strength x density) of the concentrated acid.",
                    "The water is what the acid wanted weighs more than the concentrated acid, as a volume of water.",
                    "Basis: mass balance, with the densities of hydrochloric acid at 20 C (68 F) by weight percent from the CRC Handbook of Chemistry and Physics."
                }));

            all.Add(new Calculator("petroBrine", Fluids,
                "Brine",
                "The salt and the water for a volume of brine of a density.",
                new[]
                {
                    In("salt", "Salt", Q.Number, 0d).OneOf("Sodium chloride (NaCl)",
                        "Potassium chloride (KCl)", "Calcium chloride (CaCl2)"),
                    In("density", "Brine density wanted", Q.Density, 9.5d),
                    In("volume", "Brine wanted", Q.Volume, 100d),
                },
                new[]
                {
                    Out("strength", "Salt in the brine, by weight", Q.Percent),
                    Out("mass", "Salt", Q.Mass),
                    Out("water", "Water", Q.Volume),
                    Out("perVolume", "Salt per volume of brine", Q.Concentration),
                },
                delegate(Values i, Values o)
                {
                    // Choice 0 picks sodium chloride and 1 potassium chloride; any other choice
                    // falls through to calcium chloride.
                    Solution salt = i.Choice("salt") == 0 ? Solution.SodiumChloride
                        : i.Choice("salt") == 1 ? Solution.PotassiumChloride
                        : Solution.CalciumChloride;
                    Need(i["volume"] >= 0d, "The volume cannot be less than nothing.");
                    // StrengthAt returns a percent by weight, which is stored as a fraction by the
                    // division by 100.
                    double strength = salt.StrengthAt(i["density"]);
                    o["strength"] = strength / 100d;
                    o["perVolume"] = i["density"] * strength / 100d;
                    o["mass"] = o["perVolume"] * i["volume"];
                    // The water is the brine mass that is not salt, turned into a volume with
                    // 998.2. Example: density 1140 at 20 %, volume 1: salt 228, water 912 / 998.2
                    // = 0.9136.
                    o["water"] = i["density"] * (1d - strength / 100d) * i["volume"] / 998.2;
                    o.Note = "For pure, dry salt at 20 C (68 F). Sacked salt is less pure: divide the salt by its purity (calcium chloride is often 94 to 97 %).";
                },
                new[]
                {
                    "The strength that gives the density is read from the density table of the salt; salt = volume x density x strength, water = the rest of the weight.",
                    "Basis: densities of salt solutions at 20 C by weight percent from the CRC Handbook of Chemistry and Physics, taken as straight between the entries."
                }));

            all.Add(new Calculator("petroWeightUp", Fluids,
                "Weight Up",
                "The weighting material that brings a fluid to a higher density, and the volume it adds.",
                new[]
                {
                    In("volume", "Volume of fluid", Q.Volume, 500d),
                    In("density", "Present density", Q.Density, 10d),
                    In("wanted", "Density wanted", Q.Density, 12d),
                    In("gravity", "Specific gravity of the material", Q.Number, 4.2d).Common(
                        "Barite (4.2)", 4.2d,
                        "Hematite (5.05)", 5.05d,
                        "Calcium carbonate (2.7)", 2.7d),
                },
                new[]
                {
                    Out("mass", "Weighting material", Q.Mass),
                    Out("gain", "Volume added", Q.Volume),
                    Out("final", "Volume afterwards", Q.Volume),
                },
                delegate(Values i, Values o)
                {
                    // Specific gravity times 1000 is the material's density in kg/m3, taking water
                    // as 1000.
                    double materialDensity = i["gravity"] * 1000d;
                    // Equal densities are allowed and give zero material. A material lighter than
                    // the density wanted could never reach it, and the denominator below would not
                    // be positive.
                    Need(i["wanted"] >= i["density"], "The density wanted has to be higher than the present one.");
                    Need(materialDensity > i["wanted"], "The material has to be heavier than the density wanted.");
                    Need(i["volume"] >= 0d && i["density"] > 0d, "The volume cannot be less than nothing; the density has to be more.");
                    // Mass balance: (V x present density + m) / (V + m / material density) =
                    // density wanted, solved for m. Example: V 1, from 1200 to 1440 with barite at
                    // 4200: 1 x 4200 x 240 / 2760 = 365.2.
                    o["mass"] = i["volume"] * materialDensity * (i["wanted"] - i["density"]) /
                        (materialDensity - i["wanted"]);
                    // The material's own volume. Continuing: 365.2 / 4200 = 0.0870, so 1 becomes
                    // 1.087, and 1565.2 / 1.087 gives back 1440.
                    o["gain"] = o["mass"] / materialDensity;
                    o["final"] = i["volume"] + o["gain"];
                },
                new[]
                {
                    "Material = volume x material density x (density wanted - present density) / (material density - density wanted).",
                    "In oilfield units, for barite of 4.2: lb per bbl = 1470 x (W2 - W1) / (35 - W2), lb/gal.",
                    "Basis: mass balance."
                }));

            return all.ToArray();
        }

        /// <summary>
        /// Computes the fluid volume, the full volume and their ratio for the three tank shapes.
        /// Width is the width of a rectangular tank or the diameter of either cylinder; each shape
        /// checks only the sizes it reads.
        /// </summary>
        private static void Tank(Values i, Values o)
        {
            double length = i["length"];
            double width = i["width"];
            double height = i["height"];
            double level = i["level"];

            Need(width > 0d, "The width, or the diameter, has to be more than nothing.");
            Need(level >= 0d, "The fluid level cannot be less than nothing.");
            double volume, full;
            // Choice 0 is rectangular and 1 a standing cylinder. Any other choice is treated as a
            // lying cylinder, whose height is its diameter, so it checks the level against width
            // and never reads height.
            switch (i.Choice("shape"))
            {
                case 0:
                    Need(length > 0d && height > 0d, "Length and height have to be more than nothing.");
                    Need(level <= height, "The fluid level is above the top of the tank.");
                    volume = length * width * level;
                    full = length * width * height;
                    break;
                case 1:
                    Need(height > 0d, "The height has to be more than nothing.");
                    Need(level <= height, "The fluid level is above the top of the tank.");
                    volume = Circle(width) * level;
                    full = Circle(width) * height;
                    break;
                default:
                    Need(length > 0d, "The length has to be more than nothing.");
                    Need(level <= width, "The fluid level is above the top of the tank.");
                    // Area of the circular segment below the level, r squared x acos((r - h) / r)
                    // - (r - h) x sqrt(2rh - h squared). At h = 0 it is 0, at h = r it is pi x r
                    // squared / 2, and at h = 2r it is the full circle.
                    double r = width / 2d;
                    // The level check above keeps (r - level) / r within -1 to 1 for Acos.
                    // Math.Max stops a rounding error at a full tank from giving the square root a
                    // tiny negative number.
                    double segment = r * r * Math.Acos((r - level) / r) -
                        (r - level) * Math.Sqrt(Math.Max(0d, 2d * r * level - level * level));
                    volume = length * segment;
                    full = length * Circle(width);
                    break;
            }
            o["volume"] = volume;
            o["full"] = full;
            // Every branch requires width and either length or height to be above zero, so full is
            // positive and the division is defined. The share is a fraction: half the height of a
            // lying cylinder gives 0.5.
            o["share"] = volume / full;
        }

        /// <summary>
        /// Collapse pressure of casing without axial load or internal pressure,
        /// by the four formulas of API Bulletin 5C3. The range is reported.
        /// </summary>
        public static double ApiCollapse(double slenderness, double yield, out string range)
        {
            // A, B and C are polynomials in the yield strength in psi, which is why PipeProperties
            // converts before calling. Together they make the plastic formula. Example at 80,000
            // psi: A is about 3.071, B 0.0667 and C 1955.
            double A = 2.8762d + 0.10679e-5 * yield + 0.21301e-10 * yield * yield - 0.53132e-16 * yield * yield * yield;
            double B = 0.026233d + 0.50609e-6 * yield;
            double C = -465.93d + 0.030867 * yield - 0.10483e-7 * yield * yield + 0.36989e-13 * yield * yield * yield;

            double ratio = B / A;
            // F and G follow from the ratio B / A, and H is G x B / A. G and H give the transition
            // formula below.
            double F = 3d * ratio / (2d + ratio);
            double G = 46950000d * F * F * F / (yield * (F - ratio) * (1d - F) * (1d - F));
            double H = G * ratio;

            // limit1 is the diameter-to-wall ratio where the yield formula gives way to the
            // plastic one, limit2 the start of the transition formula and limit3 the start of the
            // elastic one. At 80,000 psi limit1 is about 13.38 and limit2 about 22.47.
            double limit1 = (Math.Sqrt((A - 2d) * (A - 2d) + 8d * (B + C / yield)) + (A - 2d)) /
                (2d * (B + C / yield));
            double limit2 = yield * (A - G) / (C + yield * (B - H));
            double limit3 = (2d + ratio) / (3d * ratio);

            // The ranges are tested in order, and the first whose limit the ratio does not exceed
            // is used. Example: a 7 by 0.362 pipe has a ratio of 19.34. At 80,000 psi that lies
            // between 13.38 and 22.47, so the plastic formula gives 80000 x (3.0708 / 19.34 -
            // 0.06672) - 1955, about 5409 psi.
            if (slenderness <= limit1)
            {
                range = "yield";
                return 2d * yield * (slenderness - 1d) / (slenderness * slenderness);
            }
            if (slenderness <= limit2)
            {
                range = "plastic";
                return yield * (A / slenderness - B) - C;
            }
            if (slenderness <= limit3)
            {
                range = "transition";
                return yield * (G / slenderness - H);
            }
            range = "elastic";
            // PipeProperties accepts only a wall thinner than half the diameter, so there the
            // ratio is above 2 and the divisor is never zero.
            return 46950000d / (slenderness * (slenderness - 1d) * (slenderness - 1d));
        }

        private static void PipeProperties(Values i, Values o)
        {
            double od = i["od"];
            double wall = i["wall"];
            double yield = i["yield"];

            // This keeps the inside diameter positive and the diameter-to-wall ratio above 2, as
            // the collapse formulas need.
            Need(od > 0d && wall > 0d && 2d * wall < od,
                "The wall has to be more than nothing and thinner than half the diameter.");
            Unit psi = Q.Stress.Find("psi");
            // The yield is checked after conversion to psi, matching the psi polynomials inside
            // ApiCollapse; outside that range the method refuses to compute.
            Need(psi.FromSi(yield) >= 20000d && psi.FromSi(yield) <= 200000d,
                "The API formulas are for a yield strength between 20,000 and 200,000 psi.");

            double id = od - 2d * wall;
            o["id"] = id;
            o["slenderness"] = od / wall;
            o["area"] = Circle(od) - Circle(id);
            // Steel area times the steel density gives mass per length of plain pipe, without
            // couplings.
            o["weight"] = o["area"] * Steel;
            o["capacity"] = Circle(id);
            o["displacement"] = o["area"];
            // 1.75 is 0.875 x 2 from the explanation. Example: 7 by 0.362 at 80,000 psi gives 1.75
            // x 80000 x 0.362 / 7 = 7240 psi. wall / od has no unit, so the result stays in the
            // yield's unit.
            o["burst"] = 1.75d * yield * wall / od;
            string range;
            // ApiCollapse takes and returns psi, so the yield goes in through FromSi and the
            // result comes back through ToSi. The range it reports goes into the Note.
            o["collapse"] = psi.ToSi(ApiCollapse(od / wall, psi.FromSi(yield), out range));
            // Yield strength times steel area gives the axial force at which the pipe body yields.
            o["tension"] = yield * o["area"];
            o.Note = "Collapse is in the " + range + " range of the API formulas.";
        }

        private static void Buckling(Values i, Values o)
        {
            double od = i["od"];
            double id = i["id"];
            double hole = i["hole"];
            double angle = i["angle"];

            Need(id > 0d && od > id, "The outside diameter of the pipe has to be larger than its inside diameter.");
            Need(hole > od, "The pipe has to be smaller than the hole or casing it is in.");
            // The angle is compared with pi / 2, so it arrives in radians. The small tolerance
            // lets an input of 90 degrees pass if its conversion lands a hair above pi / 2.
            Need(angle >= 0d && angle <= Math.PI / 2d + 1e-9, "The inclination is between 0 (vertical) and 90 degrees (horizontal).");
            Need(i["density"] >= 0d && i["density"] < Steel, "The fluid has to be lighter than steel.");

            // Second moment of area of a tube, pi / 64 x (OD to the fourth - ID to the fourth).
            double moment = Math.PI / 64d * (Math.Pow(od, 4d) - Math.Pow(id, 4d));
            // Steel ring area times the steel density gives mass per length in air. The factor
            // after it is the same buoyancy factor as in the Buoyancy calculator, so the reported
            // weight is a mass per length.
            double weight = (Circle(od) - Circle(id)) * Steel *
                (1d - i["density"] / Steel);
            double weightSi = weight * Q.G;               // N/m
            // Radial clearance is half the diametral gap. The hole > od check keeps it positive,
            // so the division under the square root is defined.
            double clearance = (hole - od) / 2d;
            // At zero inclination sin is 0, so this and both helical figures become 0. The
            // vertical figure does not depend on the angle, and the Note points to it below 0.02
            // radians.
            double sinusoidal = 2d * Math.Sqrt(SteelModulus * moment * weightSi * Math.Sin(angle) / clearance);

            o["weight"] = weight;
            o["sinusoidal"] = sinusoidal;
            // The factors are square root of 2 (about 1.41) and 2 x square root of 2 (about 2.83),
            // as in the explanation.
            o["helicalFrom"] = Math.Sqrt(2d) * sinusoidal;
            o["helical"] = 2d * Math.Sqrt(2d) * sinusoidal;
            o["vertical"] = 1.94d * Math.Pow(SteelModulus * moment * weightSi * weightSi, 1d / 3d);
            o.Note = angle < 0.02d
                ? "The hole is vertical: use the last figure."
                : "Straight hole, pipe without tool joints, same fluid inside and outside.";
        }

        private static void CementSlurry(Values i, Values o)
        {
            // Specific gravities times 1000 below become densities in kg/m3, taking water as 1000.
            Need(i["cement"] > 1d && i["additiveGravity"] > 0d,
                "The specific gravities have to be more than nothing, that of cement more than 1.");
            Need(i["water"] > 0d && i["additive"] >= 0d,
                "There has to be water; the additive cannot be less than nothing.");
            Need(i["waterDensity"] > 0d && i["volume"] >= 0d, "The density of the water has to be more than nothing, the volume not less.");

            // Amounts per unit of cement, by weight.
            double weight = 1d + i["water"] + i["additive"];
            // Absolute volumes for one unit of cement. Example: gravity 3.14, water 0.44, no
            // additive, water density 1000: 1 / 3140 + 0.44 / 1000 = 0.0007585 per kg, carrying a
            // weight of 1.44.
            double volume = 1d / (i["cement"] * 1000d) + i["water"] / i["waterDensity"] +
                i["additive"] / (i["additiveGravity"] * 1000d);

            // Continuing: 1.44 / 0.0007585 gives a slurry density of about 1898.
            o["density"] = weight / volume;                       // kg/m3
            o["yield"] = volume;                                  // m3/kg
            o["mixWater"] = i["water"] / i["waterDensity"];       // m3/kg
            // Cement needed is the slurry wanted divided by the yield. Continuing with 1 of
            // slurry: about 1318 of cement and 1318 x 0.00044 = 0.580 of mix water.
            o["mass"] = i["volume"] / volume;
            o["waterVolume"] = o["mass"] * o["mixWater"];
            // The note is set only when an additive is used.
            if (i["additive"] > 0d)
                o.Note = "The additive is taken as dry and as needing no water of its own; give the water for it with the mix water.";
        }

        private static void BalancedPlug(Values i, Values o)
        {
            double hole = i["hole"];
            double od = i["od"];
            double id = i["id"];

            Need(id > 0d && od > id,
                "The outside diameter of the pipe has to be larger than its inside diameter.");
            Need(hole > od, "The pipe has to be smaller than the hole or casing it is in.");
            Need(i["plug"] > 0d && i["ahead"] >= 0d,
                "The plug has to have a length; the spacer cannot be less than nothing.");

            // The pipe's steel is excluded: the annulus is measured to the outside of the pipe and
            // the bore to its inside.
            double annulus = Circle(hole) - Circle(od);
            double pipe = Circle(id);

            // The slurry fills the open hole over the plug length once the pipe is pulled.
            // Example: hole 0.2 and plug 100 give 0.031416 x 100 = 3.1416.
            o["slurry"] = Circle(hole) * i["plug"];
            // With the pipe in, the same slurry stands in the annulus and the bore at one height.
            // Because the steel is excluded, this height is above the plug length. Continuing with
            // pipe 0.1 by 0.08 (annulus 0.023562, bore 0.0050265): 3.1416 / 0.028588 = 109.89.
            o["height"] = o["slurry"] / (annulus + pipe);
            // The spacer behind fills the bore to the same height as the spacer ahead stands in
            // the annulus. Continuing: an ahead volume of 1 gives 1 x 0.0050265 / 0.023562 =
            // 0.2133.
            o["behind"] = i["ahead"] * pipe / annulus;

            double spacer = i["ahead"] / annulus;         // height of the spacer
            // The check follows the outputs above. A plug and spacer taller than the depth would
            // make the displacement negative, and the calculation stops here.
            Need(i["depth"] >= o["height"] + spacer, "Plug and spacer are higher than the well is deep.");
            // The bore above the spacer is filled with displacing fluid. Continuing at depth 2000:
            // the spacer stands 1 / 0.023562 = 42.44, so 0.0050265 x (2000 - 109.89 - 42.44) =
            // 9.287.
            o["displacement"] = pipe * (i["depth"] - o["height"] - spacer);
            o["topWithPipe"] = i["depth"] - o["height"];
            // After the pipe is pulled, the slurry drops to the plug length. Continuing: the top
            // is 1900, against 1890.11 with the pipe in.
            o["top"] = i["depth"] - i["plug"];
        }

        private static void Settling(Values i, Values o)
        {
            double diameter = i["diameter"];
            // Specific gravity times 1000 gives the grain density in kg/m3, taking water as 1000.
            double grainDensity = i["gravity"] * 1000d;
            double fluidDensity = i["density"];
            double viscosity = i["viscosity"];

            Need(diameter > 0d && viscosity > 0d && fluidDensity > 0d,
                "Diameter, viscosity and fluid density have to be more than nothing.");
            Need(grainDensity > fluidDensity, "The grain has to be heavier than the fluid, or it does not sink.");

            // The Stokes rate is always positive here, since the grain is heavier than the fluid.
            // It is also the starting guess of the iteration below.
            double stokes = Q.G * diameter * diameter * (grainDensity - fluidDensity) /
                (18d * viscosity);

            // Iterate on the Reynolds number of the grain, with the drag
            // coefficient of Schiller and Naumann.
            double rate = stokes;
            // The loop is capped at 200 steps. If it never converges, the last averaged rate is
            // kept.
            for (int step = 0; step < 200; step++)
            {
                double reynolds = fluidDensity * rate * diameter / viscosity;
                // Above a Reynolds number of 1000 the drag coefficient is held at 0.44. Below, the
                // formula grows as the Reynolds number falls, so a slow grain is slowed more by
                // drag.
                double drag = reynolds > 1000d ? 0.44d
                    : 24d / reynolds * (1d + 0.15d * Math.Pow(reynolds, 0.687d));
                // Terminal velocity from balancing weight less buoyancy against drag with the
                // current drag coefficient. A larger drag gives a smaller rate.
                double next = Math.Sqrt(4d * Q.G * diameter * (grainDensity - fluidDensity) / (3d * drag * fluidDensity));
                // Stops when the relative change falls below 1e-12 of the current rate.
                if (Math.Abs(next - rate) < 1e-12 * rate)
                {
                    rate = next;
                    break;
                }
                // Moving only halfway to the new value damps the swing between rate and drag that
                // a plain substitution can produce.
                rate = (rate + next) / 2d;
            }

            o["stokes"] = stokes;
            o["rate"] = rate;
            // The reported Reynolds number uses the converged rate. The Note below tests the one
            // from the Stokes rate instead, so the two can sit on different sides of 1.
            o["reynolds"] = fluidDensity * rate * diameter / viscosity;
            o.Note = fluidDensity * stokes * diameter / viscosity > 1d
                ? "Stokes' law does not hold here (the Reynolds number is above 1): use the second rate."
                : "Stokes' law holds here.";
        }
    }
}
