using GalacticRacerVR.Host;
namespace GalacticRacerVR.Core;
internal sealed class Player(IHost host, Paths paths, Payload payload, Log log, Options opt)
{
    public RunResult Play(State st, IUi ui) => throw new NotImplementedException();
    public static string? LightName(Motion m) => null;
    public static string KeptForm(Paths paths, string form) => Path.Combine(paths.Install, "kept", form);
}
