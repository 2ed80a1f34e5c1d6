/*
 * Plays the part of the SIMPL+ program: makes one NanoleafPanel, prints its feedback, initialises it
 * with the trial allowed, connects it with the stand-ins' values and passes on typed commands.
 *
 * dotnet run --project examples/Host -- [user] [password] [client id] [client secret] [panel name]
 */
using System;
using Zenvatix.SimplSharp.Nanoleaf;

// Gives the command-line argument at index, or the fallback when fewer were given; with two
// arguments, Arg(2, "client") gives "client".
string Arg(int index, string fallback) => args.Length > index ? args[index] : fallback;

// Every handler is set before Initialise and Connect, so any feedback those calls raise is
// printed.
var panel = new NanoleafPanel();
panel.PowerChanged = value => Console.WriteLine($"power {value}");
panel.BrightnessChanged = value => Console.WriteLine($"brightness {value}");
panel.HueChanged = value => Console.WriteLine($"hue {value}");
panel.SaturationChanged = value => Console.WriteLine($"saturation {value}");
panel.ColorTemperatureChanged = value => Console.WriteLine($"colour temperature {value}");
panel.ColorModeReset = () => Console.WriteLine("colour mode reset");
panel.EffectChanged = value => Console.WriteLine($"effect {value}");
panel.EffectListChanged = value => Console.WriteLine($"effects {string.Join(", ", value)}");
panel.GestureReceived = value => Console.WriteLine($"gesture {value}");
panel.ConnectionChanged = value => Console.WriteLine($"connected {value}");
panel.LicenceChanged = value => Console.WriteLine($"licence usable {value}");

panel.Initialise("example-product-key", "Example Client", "owner@example.com", false, true);
panel.Connect(Arg(0, "user@example.com"), Arg(1, "secret"), Arg(2, "client"), Arg(3, "client-secret"), Arg(4, "Living Room"));

Console.WriteLine("Commands: brightness <0-100> [seconds], brightness+ <step>, ct <kelvin>, ct+ <step>, sat <0-100>, hue <0-360>, effect <name>, key <offline key>, discover, quit");
string line;
// Ends when input closes and ReadLine gives null; the Dispose after the loop then runs.
while ((line = Console.ReadLine()) != null)
{
    // Splits into at most two parts, the command and the rest; "brightness 50 3" gives
    // "brightness" and "50 3".
    string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    string rest = words.Length > 1 ? words[1].Trim() : string.Empty;
    // Parses the word at that index within rest, so "50 3" gives 50 for index 0 and 3 for index 1.
    int Number(int index) => int.Parse(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)[index]);
    try
    {
        // An empty line gives an empty command and falls to "Unknown command".
        switch (words.Length > 0 ? words[0] : string.Empty)
        {
            case "brightness":
                // The seconds are passed only when rest holds a space: "brightness 50 3" calls
                // SetBrightness(50, 3), and "brightness 50" passes null.
                panel.SetBrightness(Number(0), rest.Contains(' ') ? Number(1) : null);
                break;
            case "brightness+":
                panel.AdjustBrightness(Number(0));
                break;
            case "ct":
                panel.SetColorTemperature(Number(0));
                break;
            case "ct+":
                panel.AdjustColorTemperature(Number(0));
                break;
            case "sat":
                panel.SetSaturation(Number(0));
                break;
            case "hue":
                panel.SetHue(Number(0));
                break;
            case "effect":
                // The whole rest is passed, so a name with spaces such as "effect Northern Lights"
                // stays intact.
                panel.SelectEffect(rest);
                break;
            case "key":
                panel.ApplyOfflineKey(rest);
                break;
            case "discover":
                panel.Discover();
                break;
            case "quit":
                // Quit disposes and returns at once, so the Dispose after the loop never runs for
                // it.
                panel.Dispose();
                return;
            default:
                Console.WriteLine("Unknown command");
                break;
        }
    }
    catch (FormatException)
    {
        // A non-numeric word from int.Parse lands here, and the loop goes on to the next line.
        Console.WriteLine("Give a whole number");
    }
}

panel.Dispose();
