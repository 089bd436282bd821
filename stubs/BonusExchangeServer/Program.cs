// Stand-in for the LANRAVEL bonus-exchange server: BonusExchangeServer PORT BALANCES.json
// BALANCES.json maps client codes to bonus balances, e.g. {"123456": 500, "654321": 20}.
using System.Text.Json;
using BonusExchangeServer;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: BonusExchangeServer PORT BALANCES.json");
    return 2;
}
var balances = JsonSerializer.Deserialize<Dictionary<int, decimal>>(File.ReadAllText(args[1]));
var exchange = new Exchange(balances);
exchange.Logged += message => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message}");
var app = Server.Create(exchange, port);
Console.WriteLine($"Bonus exchange listening on http://127.0.0.1:{port}");
app.Run();
return 0;
