using System;
using Odf2XamlParser;

namespace Example
{
    // Prints the views of the ODF or OPV file named on the command line as XML.
    static class Program
    {
        static void Main(string[] args)
        {
            new OdfParser().GenXml(args[0]).Save(Console.Out);
            Console.WriteLine();
        }
    }
}
