// Short tour of GalveVik.Protocol on the caller's own input:
//   dotnet run --project examples/ProtocolExample -- "987-654-321" "some text to send" "WAN Otimizado"
using GalveVik.Protocol;

// Takes an id, a text and a profile name from the arguments, or defaults, and prints the parsed
// id, a text message written to memory and read back, and the named profile's settings.
var id = args.Length > 0 ? args[0] : "987654321";
var text = args.Length > 1 ? args[1] : "olá, host";
var preset = args.Length > 2 ? args[2] : PreferencePresets.WanOtimizadoName;

var parsed = ShortId.Parse(id);
// A parse result of 0 is reported as not a valid id.
Console.WriteLine(parsed == 0 ? $"id '{id}': not a 9-digit GalveVik id" : $"id '{id}' -> {ShortId.Format(parsed)}");

var wire = new MemoryStream();
InputMessage.MakeText(text).Write(wire);
// Rewinding to 0 makes Read start at the first written byte rather than at the stream's end.
wire.Position = 0;
var back = InputMessage.Read(wire)!;
Console.WriteLine($"text message: {wire.Length} bytes on the wire, read back as {back.Type}: \"{back.AsText()}\"");

var prefs = PreferencePresets.ByName(preset);
// A null profile lists the known names instead of settings.
Console.WriteLine(prefs is null
    ? $"profile '{preset}': no fixed settings (one of: {string.Join(", ", PreferencePresets.AllNames)})"
    : $"profile '{preset}': {prefs.PreferredWidth}x{prefs.PreferredHeight} @ {prefs.PreferredFps} fps, {prefs.PreferredBitrateKbps} kbps, body {System.Text.Encoding.UTF8.GetString(prefs.ToJsonUtf8())}");
