/*
 * Checks that Merge adds the package's lines to a person's Engine.ini and that Remove takes them
 * out again. The round trip must give back the exact bytes, and a second Merge must change
 * nothing. Text that is not ini makes both methods throw EngineIniTextException, yet
 * MentionsAnyKey can still search it for the package's keys.
 */
using System.Text;
using GalacticRacerVR.Core.Edit;
using Xunit;

namespace GalacticRacerVR.Tests;

public class EngineIniTests
{
    static byte[] B(string s) => Encoding.UTF8.GetBytes(s);
    /// <summary>
    /// The package's lines use bare \n endings and name one section the person's file already has
    /// and one it does not.
    /// </summary>
    static readonly byte[] Lines = B("[SystemSettings]\nr.MotionBlurQuality=0\n\n[/Script/Engine.RendererSettings]\nr.DefaultFeature.AntiAliasing=2\n");

    [Fact]
    public void Merge_then_Remove_gives_the_persons_file_back()
    {
        var own = B("[SystemSettings]\r\nr.Own=1\r\n\r\n[Core.Log]\r\nLogTemp=off\r\n");
        var merged = EngineIni.Merge(own, Lines);
        // The key joins the existing section and the new section goes at the end, and every line
        // takes the \r\n endings of the person's file.
        Assert.Equal("[SystemSettings]\r\nr.Own=1\r\nr.MotionBlurQuality=0\r\n\r\n[Core.Log]\r\nLogTemp=off\r\n\r\n[/Script/Engine.RendererSettings]\r\nr.DefaultFeature.AntiAliasing=2\r\n",
                     Encoding.UTF8.GetString(merged));
        Assert.Equal(merged, EngineIni.Merge(merged, Lines));
        Assert.Equal(own, EngineIni.Remove(merged, Lines));
    }

    [Fact]
    public void Remove_is_null_without_the_lines_and_empty_with_only_them()
    {
        Assert.Null(EngineIni.Remove(B("[SystemSettings]\nr.Own=1\n"), Lines));
        // Remove gives null when none of the lines are there, and an empty array when the file
        // held only them.
        Assert.Empty(EngineIni.Remove(EngineIni.Merge(Array.Empty<byte>(), Lines), Lines)!);
    }

    [Fact]
    public void A_file_that_is_not_an_ini_throws_and_is_searched_for_keys()
    {
        var odd = B("[SystemSettings]\nthis is no ini line\nr.MotionBlurQuality=1\n");
        Assert.Throws<EngineIniTextException>(() => EngineIni.Remove(odd, Lines));
        // Merge throws the same exception when given these raw bytes as the person's file.
        Assert.Throws<EngineIniTextException>(() => EngineIni.Merge(new byte[] { 0x5B, 0xFF, 0x5D }, Lines));
        Assert.True(EngineIni.MentionsAnyKey(odd, Lines));
        // Only the listed keys count, so another r. key in garbage text is not a match.
        Assert.False(EngineIni.MentionsAnyKey(B("garbage\nr.Other=1\n"), Lines));
    }
}
