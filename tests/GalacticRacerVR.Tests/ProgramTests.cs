using GalacticRacerVR.Core;
using Xunit;

namespace GalacticRacerVR.Tests;

public class ProgramTests
{
    [Fact]
    public void A_bad_option_is_refused_with_91()
    {
        var main = typeof(Options).Assembly.EntryPoint!;
        var err = new StringWriter();
        var was = Console.Error;
        Console.SetError(err);
        try { Assert.Equal(91, main.Invoke(null, new object[] { new[] { "--bogus" } })); }
        finally { Console.SetError(was); }
        Assert.Contains("Unknown option: --bogus", err.ToString());
    }
}
