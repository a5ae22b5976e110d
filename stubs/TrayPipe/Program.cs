// Stand-in for the service's end of the tray pipe (TrayPipeServer), which runs on Windows only. It serves
// ScreenTime.Tray.<session>, turns each line typed on its input into the message the service would send,
// built with Core's TrayMessage, and prints each line the tray sends back (the acks).
//
//   state SECONDS CUTOFF|- REASON|- BANK|- LINK|-   e.g. state 3600 9:30pm - 20 https://kid.example/chores
//   warning MINUTES
//   bonus MINUTES [NOTE]
//   blocked [MESSAGE]                                a fresh block id each time
using System.IO.Pipes;
using ScreenTime.Core;

if (args.Length != 1 || !int.TryParse(args[0], out var session))
{
    Console.Error.WriteLine("usage: TrayPipe SESSION");
    return 2;
}

var name = $"ScreenTime.Tray.{session}";
StreamWriter? writer = null;
_ = Task.Run(async () =>
{
    while (true)
    {
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        Console.WriteLine($"waiting for the tray on {name}");
        await server.WaitForConnectionAsync();
        Console.WriteLine("tray connected");
        writer = new StreamWriter(server) { AutoFlush = true };
        using var reader = new StreamReader(server);
        while (await reader.ReadLineAsync() is { } line) Console.WriteLine("<- " + line);
        writer = null;
        Console.WriteLine("tray went away");
    }
});

while (Console.ReadLine() is { } input)
{
    var word = input.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (word.Length == 0) continue;
    var rest = word.Length > 1 ? word[1] : "";
    var part = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    string? Opt(int i) => i < part.Length && part[i] != "-" ? part[i] : null;
    try
    {
        var message = word[0] switch
        {
            "state" => TrayMessage.State(int.Parse(part[0]), Opt(1), Opt(2) != null,
                Opt(2) is { } reason ? Enum.Parse<BlockReason>(reason) : BlockReason.None,
                Opt(3) is { } bank ? int.Parse(bank) : null, Opt(4)),
            "warning" => TrayMessage.Warning(int.Parse(part[0])),
            "bonus" => TrayMessage.Bonus(int.Parse(part[0]), rest.Split(' ', 2).ElementAtOrDefault(1)),
            "blocked" => TrayMessage.BlockedNotice(Guid.NewGuid().ToString("N"),
                rest.Length > 0 ? rest : TrayMessage.NoTimeLeft),
            _ => null,
        };
        if (message == null) { Console.WriteLine("unknown: " + word[0]); continue; }
        if (writer is not { } w) { Console.WriteLine("no tray connected"); continue; }
        w.WriteLine(message.ToLine());
        Console.WriteLine("-> " + message.ToLine());
    }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException or IOException)
    {
        Console.WriteLine("not sent: " + e.Message);
    }
}
return 0;
