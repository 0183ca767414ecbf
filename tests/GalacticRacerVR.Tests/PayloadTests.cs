/*
 * Checks the embedded payload. Its version must match bundle/bundle.json, found by walking up from
 * the test's base folder, Verify must report nothing, and engine/engine-fix.ini must be in it.
 */
using System.Text.Json.Nodes;
using GalacticRacerVR.Core;
using Xunit;

namespace GalacticRacerVR.Tests;

public class PayloadTests
{
    [Fact]
    public void The_embedded_payload_loads_whole_at_the_bundles_version()
    {
        var p = Payload.Embedded();
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "bundle", "bundle.json"))) dir = Path.GetDirectoryName(dir)!;
        var bundle = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "bundle", "bundle.json")))!;
        Assert.Equal(Version.Parse(bundle["version"]!.GetValue<string>()), p.Version);
        Assert.Empty(p.Verify());
        Assert.NotNull(p.Get("engine/engine-fix.ini"));
    }
}
