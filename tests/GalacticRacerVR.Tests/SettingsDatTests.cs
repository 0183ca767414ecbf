/*
 * Checks that SettingsDat edits a JSON settings file at byte level. With sets dotted keys, or
 * removes them when given null, and keeps every other byte including CRLF line ends. Adding and
 * then removing keys restores the original bytes exactly. Refused edits come back as null with a
 * reason, and VerifyOnly reports any change beyond the ones requested.
 */
using System.Text;
using GalacticRacerVR.Core.Edit;
using Xunit;

namespace GalacticRacerVR.Tests;

public class SettingsDatTests
{
    /// <summary>
    /// CRLF line ends, a string value and a nested group let the tests see that untouched bytes
    /// survive.
    /// </summary>
    static readonly byte[] File1 = Encoding.UTF8.GetBytes("{\r\n  \"K\": 5,\r\n  \"Name\": \"chair\",\r\n  \"MotionComp\": { \"MMFType\": 1 }\r\n}\r\n");

    [Fact]
    public void With_changes_only_those_values_and_reads_back()
    {
        var sd = new SettingsDat(File1);
        var set = new Dictionary<string, string?> { ["K"] = "9", ["MotionComp.MMFType"] = "0" };
        var now = sd.With(set, out var why)!;
        Assert.Null(why);
        Assert.Equal("{\r\n  \"K\": 9,\r\n  \"Name\": \"chair\",\r\n  \"MotionComp\": { \"MMFType\": 0 }\r\n}\r\n", Encoding.UTF8.GetString(now));
        Assert.Equal("9", new SettingsDat(now).Raw("K"));
        // Raw returns the value's JSON text, so a string comes back with its quotes.
        Assert.Equal("\"chair\"", new SettingsDat(now).Raw("Name"));
        Assert.Null(SettingsDat.VerifyOnly(File1, now, set));
    }

    [Fact]
    public void A_missing_key_added_then_taken_out_gives_the_first_bytes_back()
    {
        var added = new SettingsDat(File1).With(new Dictionary<string, string?> { ["TryAutoConnect"] = "true", ["MotionComp.TrackerMemoryFile"] = "true" }, out _)!;
        Assert.Equal("true", new SettingsDat(added).Raw("MotionComp.TrackerMemoryFile"));
        var back = new SettingsDat(added).With(new Dictionary<string, string?> { ["TryAutoConnect"] = null, ["MotionComp.TrackerMemoryFile"] = null }, out _)!;
        Assert.Equal(File1, back);
    }

    [Fact]
    public void What_cannot_be_changed_safely_is_refused_with_the_reason()
    {
        // Replacing 5 with 9 also sets K to 9, so Name is the only change beyond the requested
        // edit.
        var other = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(File1).Replace("chair", "seat").Replace("5", "9"));
        Assert.Equal("Name changed too", SettingsDat.VerifyOnly(File1, other, new Dictionary<string, string?> { ["K"] = "9" }));
        Assert.Contains("not a group", WhyNot(File1, "K.Inner", "1"));
        Assert.Contains("more than once", WhyNot(Encoding.UTF8.GetBytes("{\"K\": 1, \"K\": 2}"), "K", "3"));
        Assert.Contains("not a value", WhyNot(File1, "K", "nine"));

        var broken = new SettingsDat(Encoding.UTF8.GetBytes("{\"K\": 5,"));
        Assert.False(broken.Usable);
        Assert.StartsWith("it is not readable JSON", broken.WhyNotUsable);
        // A top-level array is valid JSON but still not usable.
        Assert.False(new SettingsDat(Encoding.UTF8.GetBytes("[1, 2]")).Usable);
    }

    static string WhyNot(byte[] file, string key, string value)
    {
        // A refused edit returns null and puts the reason in the out value.
        Assert.Null(new SettingsDat(file).With(new Dictionary<string, string?> { [key] = value }, out var why));
        return why!;
    }
}
