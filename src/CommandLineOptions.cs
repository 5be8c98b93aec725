/*
 * Turns the arguments into flags and one drive letter. Switches are matched case-insensitively
 * after trimming. Unknown arguments, a --drive without a value or an invalid letter throw
 * ArgumentException.
 */
namespace UsbAuswerfen;

internal sealed class CommandLineOptions
{
    public bool Help { get; private set; }
    public bool List { get; private set; }
    public bool IncludeAll { get; private set; }
    public bool Blockers { get; private set; }
    public bool CloseExplorer { get; private set; }
    public bool Eject { get; private set; }
    public string DriveLetter { get; private set; } = "";

    public static CommandLineOptions Parse(string[] args)
    {
        var options = new CommandLineOptions();

        for (int i = 0; i < args.Length; i++)
        {
            var raw = args[i].Trim();
            var key = raw.ToLowerInvariant();

            switch (key)
            {
                case "--help":
                case "-h":
                case "/?":
                    options.Help = true;
                    break;
                case "--list":
                    options.List = true;
                    break;
                case "--all":
                    options.IncludeAll = true;
                    break;
                case "--blockers":
                    options.Blockers = true;
                    break;
                case "--close-explorer":
                    options.CloseExplorer = true;
                    break;
                case "--eject":
                    options.Eject = true;
                    break;
                case "-d":
                case "--drive":
                    // --drive consumes the following argument as its value, so that argument is
                    // never treated as a switch.
                    if (i + 1 >= args.Length)
                        throw new ArgumentException("--drive braucht einen Laufwerksbuchstaben.");
                    i++;
                    options.DriveLetter = NormalizeDriveLetter(args[i]);
                    break;
                default:
                    // A bare argument is taken as a drive only in the one- or two-character forms
                    // such as "e" or "E:". "E:\" therefore throws as unknown here. When several
                    // drives are given, the last one wins.
                    if (raw.Length is 1 or 2 && char.IsLetter(raw[0]) && (raw.Length == 1 || raw[1] == ':'))
                        options.DriveLetter = NormalizeDriveLetter(raw);
                    else
                        throw new ArgumentException("Unbekannter Parameter: " + raw);
                    break;
            }
        }

        return options;
    }

    public static string NormalizeDriveLetter(string drive)
    {
        // For example, " e:\ " is trimmed to "e:\", then "e:", then "e", and is returned as "E".
        var d = drive.Trim().TrimEnd('\\').TrimEnd(':');
        if (d.Length != 1 || !char.IsLetter(d[0]))
            throw new ArgumentException("Ungültiger Laufwerksbuchstabe: " + drive);
        return d.ToUpperInvariant();
    }
}
