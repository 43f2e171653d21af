using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZenraRo {
    /// <summary>Brand strings, with the version and copyright read from the assembly.</summary>
    internal static class Brand {
        public const string Company = "Selnoren";
        public const string Product = "ZenraRo";
        public const string ShortName = "Selnoren Tools";

        /// <summary>One sentence saying what the add-in is for.</summary>
        public const string Description = "Tools for everyday work in Excel: a row highlighter, a scientific calculator, a units converter, tools for cells, comments, rows, sheets and folders of workbooks, worksheet functions, and calculators for petroleum engineering.";

        public const string Developer = "Jane Doe";
        public const string DeveloperEmail = "jane.doe@mail.example";

        public static string Version {
            get {
                var file = (System.Reflection.AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(
                    typeof(Brand).Assembly, typeof(System.Reflection.AssemblyFileVersionAttribute));
                Version version;
                return file != null && System.Version.TryParse(file.Version, out version)
                    ? version.ToString(3) : string.Empty;
            }
        }

        public static string Copyright {
            get {
                var copyright = (System.Reflection.AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(
                    typeof(Brand).Assembly, typeof(System.Reflection.AssemblyCopyrightAttribute));
                return copyright == null ? string.Empty : copyright.Copyright;
            }
        }
    }

    /// <summary>
    /// Raised by Evaluate for a malformed expression.
    /// </summary>
    public class EvaluateException : Exception {
        public EvaluateException(string message) : base(message) {
        }

        /// <summary>
        /// Keeps the underlying exception as the inner one so its details survive.
        /// </summary>
        public EvaluateException(string message, Exception inner) : base(message, inner) {
        }
    }
}
