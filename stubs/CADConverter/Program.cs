// Stand-in for the external CAD conversion tool that the wrapper's CADConversion runs; the real tool cannot be had.
// It writes <model>.CAD beside the model given: a line naming the source, then the model's contents.
using System;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1 || !File.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: CADConverter <model file>");
            return 1;
        }
        string target = Path.ChangeExtension(args[0], ".CAD");
        File.WriteAllText(target, "CAD converted from " + Path.GetFileName(args[0]) + Environment.NewLine + File.ReadAllText(args[0]));
        Console.WriteLine(target);
        return 0;
    }
}
