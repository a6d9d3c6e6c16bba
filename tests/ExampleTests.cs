/*
 * Runs Program.Main with scripted standard input and captured standard output and error, then
 * checks the printed lines. The script covers a parameter, valid readings, an unknown name, an
 * unparsable value and a restart.
 */
using System;
using System.IO;
using Xunit;

namespace Bilanzzaehler.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void Example_DrivesTheNodeFromStandardInputAndRestartsOnTheSameContext()
        {
            var output = new StringWriter();
            var errors = new StringWriter();
            TextWriter originalOut = Console.Out, originalError = Console.Error;
            // Hysterese prints nothing; 10 prints WertBeruhigt=10; 12 counts 2 up; Bogus and abc
            // each write an error; after restart 11 counts 1 down from the stored 12, giving 1/2 =
            // 50 percent.
            Console.SetIn(new StringReader("Hysterese=0.5\nStand=10\nStand=12\nBogus=1\nStand=abc\nrestart\nStand=11\n"));
            Console.SetOut(output);
            Console.SetError(errors);
            try
            {
                Example.Program.Main();
            }
            finally
            {
                // Restored in finally so a throwing Main leaves the test runner writing to the
                // real console.
                Console.SetOut(originalOut);
                Console.SetError(originalError);
            }

            Assert.Equal(new[]
            {
                "AbnahmeGesamt=0 ZunahmeGesamt=0 VerhaeltnisProzent=0 WertBeruhigt=10",
                "AbnahmeGesamt=0 ZunahmeGesamt=2 VerhaeltnisProzent=0 WertBeruhigt=12",
                "AbnahmeGesamt=1 ZunahmeGesamt=2 VerhaeltnisProzent=50 WertBeruhigt=11",
            }, output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
            // One error line each for "Bogus=1" and "Stand=abc".
            Assert.Equal(2, errors.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Length);
        }
    }
}
