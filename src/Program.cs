/*
 * Loads two assemblies from the folder in the first argument (or a fixed default path) and uses
 * reflection to print one pen type's constructors and the first type in each assembly whose name
 * contains DashStyle or LineStyle. Any failure stops the scan and prints the exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

class Program
{
    static void Main(string[] args)
    {
        var atasDir = args.Length > 0 ? args[0] : @"C:\Program Files\ATAS X";
        try
        {
            var asm = Assembly.LoadFrom(Path.Combine(atasDir, "OFT.Rendering.dll"));
            var type = asm.GetType("OFT.Rendering.RenderPen");
            // The one-argument GetType returns null rather than throwing when the name is absent.
            if (type != null)
            {
                foreach (var c in type.GetConstructors())
                {
                    Console.WriteLine(c.ToString());
                }
            }
            else
            {
                Console.WriteLine("RenderPen not found");
            }

            // GetTypes throws ReflectionTypeLoadException if any type fails to load, which skips
            // the second assembly. Only the first match is reported.
            var enumType = asm.GetTypes().FirstOrDefault(t => t.Name.Contains("DashStyle") || t.Name.Contains("LineStyle"));
            if (enumType != null)
            {
                Console.WriteLine("Enum found: " + enumType.FullName);
            }

            var asmInd = Assembly.LoadFrom(Path.Combine(atasDir, "ATAS.Indicators.dll"));
            var atasEnumType = asmInd.GetTypes().FirstOrDefault(t => t.Name.Contains("DashStyle") || t.Name.Contains("LineStyle"));
            if (atasEnumType != null)
            {
                Console.WriteLine("ATAS Enum found: " + atasEnumType.FullName);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.ToString());
        }
    }
}
