/*
 * Drives one Node from standard input, one line per step. Reflection finds the input, parameter
 * and output properties, and values are written into the node's existing value objects. Only a
 * line that sets an input runs Execute(), prints the outputs and clears WasSet. All nodes share
 * one context, so a node created on "restart" sees what the earlier one stored.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using evrelia.Logic.Bilanzzaehler;
using LogicModule.Nodes.Helpers;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;

namespace Example
{
    /// <summary>
    /// Does the engine's part: reads "Name=value" and "restart" lines from standard input, sets the
    /// node's inputs and parameters, and after each Execute() prints the outputs and clears the
    /// inputs' WasSet.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // One context, and so one memory persistence service, lives for the whole run, which
            // lets the node built on "restart" read back the totals stored before it.
            var context = new NodeContext(new TypeService(), new MemoryPersistenceService());
            var node = new Node(context);
            // Collected once and used twice: to decide whether a line runs the node, and to clear
            // every input's WasSet afterwards.
            PropertyInfo[] inputs = typeof(Node).GetProperties().Where(p => p.IsDefined(typeof(InputAttribute))).ToArray();
            // Sorting by DisplayOrder fixes the column order of each printed line, AbnahmeGesamt
            // first as the test expects.
            PropertyInfo[] outputs = typeof(Node).GetProperties().Where(p => p.IsDefined(typeof(OutputAttribute)))
                .OrderBy(p => p.GetCustomAttribute<OutputAttribute>().DisplayOrder).ToArray();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line == "restart")
                {
                    // The engine's restart: the new node reads its state back through the persistence service.
                    node = new Node(context);
                    continue;
                }

                // With a count of 2, any further '=' stays in the value; a line without '=' gives
                // a single part and is rejected below.
                string[] parts = line.Split('=', 2);
                PropertyInfo property = typeof(Node).GetProperty(parts[0]);
                bool isInput = inputs.Contains(property);
                // An unknown name gives a null property, and a known property that is neither
                // input nor parameter, such as an output, is refused too.
                if (parts.Length < 2 || property == null || !isInput && !property.IsDefined(typeof(ParameterAttribute)))
                {
                    Console.Error.WriteLine($"not Name=value with an input or parameter of the node: {line}");
                    continue;
                }

                switch (property.GetValue(node))
                {
                    // Invariant culture makes "0.5" parse the same under every locale; the value
                    // object already on the node is changed in place.
                    case DoubleValueObject number when double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double value):
                        number.Value = value;
                        break;
                    case BoolValueObject flag when bool.TryParse(parts[1], out bool value):
                        flag.Value = value;
                        break;
                    default:
                        Console.Error.WriteLine($"not a value for {parts[0]}: {parts[1]}");
                        // Inside the switch, continue moves to the next line, so an unparsable
                        // value never runs the node.
                        continue;
                }

                // A parameter only takes effect at the next input line's execution and prints
                // nothing itself.
                if (!isInput)
                {
                    continue;
                }

                node.Execute();
                // Every output is read as a DoubleValueObject, and Format prints "-" for one
                // without a value.
                Console.WriteLine(string.Join(" ", outputs.Select(p => p.Name + "=" + Format((DoubleValueObject)p.GetValue(node)))));
                // Clearing WasSet after each execution means the next Execute sees only the input
                // set on that line.
                foreach (PropertyInfo input in inputs)
                {
                    ((ValueObject)input.GetValue(node)).WasSet = false;
                }
            }
        }

        private static string Format(DoubleValueObject output)
        {
            // Invariant culture keeps the decimal point, e.g. 266.7 rather than 266,7.
            return output.HasValue ? output.Value.ToString(CultureInfo.InvariantCulture) : "-";
        }
    }
}
