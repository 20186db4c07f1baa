/*
 * Reads the EDS file named by the first argument, looks up the assembly named by the second, and
 * prints its parameters, its data bytes in hex and its EDS entry; a third argument sets new data
 * first, and the parameters are printed again. Exit code 2 means too few arguments, 1 a file or
 * assembly that cannot be used, and 0 success.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace PELTELOR.ElreVia.DeviceEditorCIP.Example
{
    /// <summary>
    /// Does the host's part: reads an EDS file, takes one assembly and shows its parameters and
    /// data. Arguments: the EDS file, the assembly key, optionally hex bytes to set as its data.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Example <file.eds> <assembly key> [hex data]");
                return 2;
            }

            CIPEDSFile eds = new CIPEDSFile();
            try
            {
                if (!eds.Parse(File.ReadAllText(args[0])))
                {
                    Console.WriteLine($"{args[0]} is no readable EDS file.");
                    return 1;
                }
            }
            catch (IOException e)
            {
                Console.WriteLine($"{args[0]} cannot be read: {e.Message}");
                return 1;
            }

            CIPAssembly assembly = eds.GetAssembly(args[1]);
            // Null covers both a key that is not found and an assembly whose member references
            // could not be resolved during Parse.
            if (assembly?.AssemblyParameters == null)
            {
                Console.WriteLine($"{args[0]} has no resolvable assembly {args[1]}.");
                return 1;
            }

            Console.WriteLine(assembly);
            Console.WriteLine($"Size: {assembly.Size} bytes");
            PrintParameters(assembly);
            Console.WriteLine("Data: " + string.Join(" ", assembly.GetData().Select(b => b.ToString("X2"))));
            if (args.Length > 2)
            {
                // Spaces are removed, so "0A 1B" and "0A1B" both give the bytes 0x0A, 0x1B; an odd
                // digit count or a non-hex character makes Convert.FromHexString throw
                // FormatException.
                assembly.SetData(Convert.FromHexString(args[2].Replace(" ", string.Empty)).ToList());
                Console.WriteLine("After SetData:");
                PrintParameters(assembly);
            }

            StringBuilder builder = new StringBuilder();
            assembly.GetEDSContent(builder);
            Console.Write(builder);
            return 0;
        }

        private static void PrintParameters(CIPAssembly assembly)
        {
            foreach (AssemblyParameter param in assembly.AssemblyParameters)
            {
                // The widths 4 and 3 right-align the bit offset and the bit size into columns.
                Console.WriteLine($"  bit {assembly.GetParameterBitOffset(param),4}, {param.AssemblyBitSize,3} bits: {param.ParameterName} = {param.Value}");
            }
        }
    }
}
