// The phone (stubs/Device): launches SyveRen on the stand-in as Android does, prints the screen the user sees,
// and takes the user's touches from standard input, one a line. Its options start receipt-printer stand-ins
// and Bluetooth devices.
using System.Reflection;
using StandIn;

const string Usage = """
    Options:
      --printer PORT               a TCP/IP receipt printer listening on 127.0.0.1:PORT
      --bt-printer NAME,MAC,PORT   a Bluetooth receipt printer bonded to the phone; its link is 127.0.0.1:PORT
      --bluetooth                  an enabled Bluetooth adapter (a phone has none unless given this or --bt-printer)
      --data DIR                   the phone's data folder (each app's files, cache and preferences)
    Touches, one a line:
      tap TARGET [N]      tap a button or tappable view by x:Name or by the text it shows (the N-th where several do)
      type ENTRY TEXT     type TEXT into an Entry
      pick PICKER ITEM    pick a Picker entry (its text or number)
      toggle SWITCH       toggle a Switch
      select LIST ITEM    select a CollectionView item (its number or a text it shows)
      answer [TEXT]       answer the dialog: a button's text, or the text for a prompt; nothing cancels
      js CODE             run CODE in the web page
      screen              print the screen again
      quit
    """;

var output = new object();
void Print(string text)
{
    lock (output)
        Console.WriteLine(text);
}

var bonded = new List<(string Name, string Mac, int Port)>();
var bluetooth = false;
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--printer":
            var port = int.Parse(args[++i]);
            ReceiptPrinter.Start($"printer 127.0.0.1:{port}", port, Print);
            break;
        case "--bt-printer":
            var parts = args[++i].Split(',');
            bonded.Add((parts[0], parts[1], int.Parse(parts[2])));
            ReceiptPrinter.Start($"bluetooth printer {parts[0]} {parts[1]}", int.Parse(parts[2]), Print);
            bluetooth = true;
            break;
        case "--bluetooth":
            bluetooth = true;
            break;
        case "--data":
            Phone.DataRoot = args[++i];
            break;
        default:
            Print(Usage);
            return 2;
    }
}

// Bonded devices are handed over only when Bluetooth is on, and --bt-printer turns it on too; with
// neither option Phone gets null, which is a phone with no adapter at all rather than one switched
// off.
Phone.SetBluetooth(bluetooth ? bonded.ToArray() : null);
Phone.Install(Assembly.Load("SyveRen"));
Phone.Launch();
Print(Usage);

// Prints the screen when it has changed and held still, or after each touch; the page's console as it comes.
var force = true;
var printed = "";
var previous = "";
var consoleShown = 0;
_ = Task.Run(async () =>
{
    while (true)
    {
        await Task.Delay(250);
        var lines = Phone.ConsoleLines;
        for (; consoleShown < lines.Count; consoleShown++)
            Print("[console] " + lines[consoleShown]);
        var screen = Phone.Screen();
        if (screen == previous && (force || screen != printed))
        {
            force = false;
            printed = screen;
            Print("\n" + screen);
        }
        previous = screen;
    }
});

while (Console.ReadLine() is { } line)
{
    var words = line.Trim().Split(' ', 2);
    var rest = words.Length > 1 ? words[1] : "";
    var pair = rest.Split(' ', 2);
    try
    {
        switch (words[0])
        {
            case "":
                continue;
            case "tap":
                var tokens = rest.Split(' ');
                if (tokens.Length > 1 && int.TryParse(tokens[^1], out var nth))
                    Phone.Tap(string.Join(' ', tokens[..^1]), nth);
                else
                    Phone.Tap(rest);
                break;
            case "type":
                Phone.Type(pair[0], pair.Length > 1 ? pair[1] : "");
                break;
            case "pick":
                Phone.Pick(pair[0], pair.Length > 1 ? pair[1] : "");
                break;
            case "toggle":
                Phone.Toggle(rest);
                break;
            case "select":
                Phone.Select(pair[0], pair.Length > 1 ? pair[1] : "");
                break;
            case "answer":
                Phone.Answer(rest);
                break;
            case "js":
                Print("[js] " + Phone.RunScript(rest));
                break;
            case "screen":
                break;
            case "quit":
                return 0;
            default:
                Print("! Unknown touch: " + line + "\n" + Usage);
                break;
        }
    }
    catch (Exception e) when (e is ArgumentException or InvalidOperationException)
    {
        Print("! " + e.Message);
    }
    previous = "";
    force = true;
}
return 0;
