using System;
using PrireNor.Authentication;
using PrireNor.ComponentLibrary;

namespace PrireNor.Example
{
    /// <summary>
    /// Plays the host's part: evaluates the rule given on the command line as the workflow engine does
    /// and prints its value, or the thrown error's message.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                Console.WriteLine(CRuleContextJS.processRuleWithReference(args[0], new CCredential()));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
