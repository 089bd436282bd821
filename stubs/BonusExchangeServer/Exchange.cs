// Stand-in for the LANRAVEL bonus-exchange server (a billing-like service that can't be had here). It answers
// exactly the routes Lanravel.Client calls, on 127.0.0.1, and computes each answer from the request:
//   POST /register {terminalGroupId}        -> {apiKey, storeId}, the same for the same terminal group
//   GET  /clients/{id}                      -> {ownerInfo: {clientId, name}}, ownerInfo null for an unknown client
//   POST /calculation   PreAuthorizationBody -> the bonuses usable on the items
//   POST /preauthorization                   -> reserves the body's bonuses (409 when more than the balance allows)
//   POST /confirmation  {externalId,...}     -> spends the reservation and adds the accrual
//   POST /refund        PreAuthorizationBody -> gives back what the order spent, takes back its accrual
// Every route but /register wants the X-Api-Key that /register handed out (401 otherwise).
// The rule: bonuses may pay up to half of each item's amount, in whole roubles, item by item in index order, as
// far as the client's free balance (balance less reservations) goes; a confirmed order accrues 5 % of what was
// paid in money, rounded down.
using System.Collections.Concurrent;

namespace BonusExchangeServer;

public sealed record Discount(string Type, decimal Value, decimal Amount);
public sealed record OrderItem(int Index, string Name, string Measure, string Barcode, decimal Price, decimal Quantity, decimal Amount, decimal? Bonus, decimal? OldPrice, Discount Discount);
public sealed record CardInfo(int QrNumber);
public sealed record PreAuthorization(Guid ExternalId, List<OrderItem> Items, CardInfo CardInfo, decimal Total, decimal? DiscountTotal, decimal? BonusTotal);
public sealed record PreAuthorizationResult(decimal Total, decimal BonusTotal, decimal DiscountTotal, decimal BonusSum, List<OrderItem> Items);
public sealed record Confirmation(Guid ExternalId, decimal Total, decimal BonusTotal, decimal DiscountTotal);
public sealed record Registration(string TerminalGroupId, string KeyId, string SecretKey);

public sealed class Client
{
    public required int Id { get; init; }
    public string Name { get; init; }
    public decimal Balance { get; set; }
}

public sealed class Transaction
{
    public required int ClientId { get; init; }
    public decimal Reserved { get; set; }
    public decimal Spent { get; set; }
    public decimal Accrued { get; set; }
    public bool Confirmed { get; set; }
}

public sealed class Exchange
{
    private readonly object gate = new();

    public Exchange(IDictionary<int, decimal> balances)
    {
        foreach (var (id, balance) in balances)
            Clients[id] = new Client { Id = id, Name = $"Клиент {id}", Balance = balance };
    }

    public ConcurrentDictionary<string, (string ApiKey, string StoreId)> Registrations { get; } = new();
    public ConcurrentDictionary<int, Client> Clients { get; } = new();
    public ConcurrentDictionary<Guid, Transaction> Transactions { get; } = new();

    public event Action<string> Logged;

    public (string ApiKey, string StoreId) Register(Registration registration)
    {
        var result = Registrations.GetOrAdd(registration.TerminalGroupId, _ => (Guid.NewGuid().ToString("N"), $"store-{Registrations.Count + 1}"));
        Logged?.Invoke($"registered terminal group {registration.TerminalGroupId} as {result.StoreId}");
        return result;
    }

    public bool IsKnownKey(string apiKey) => Registrations.Values.Any(r => r.ApiKey == apiKey);

    public decimal Free(int clientId)
    {
        lock (gate)
            return Clients.TryGetValue(clientId, out var client)
                ? client.Balance - Transactions.Values.Where(t => t.ClientId == clientId && !t.Confirmed).Sum(t => t.Reserved)
                : 0;
    }

    public PreAuthorizationResult Calculate(PreAuthorization body)
    {
        var client = body.CardInfo?.QrNumber ?? 0;
        var free = Free(client) + (Transactions.TryGetValue(body.ExternalId, out var own) && !own.Confirmed ? own.Reserved : 0);
        var items = new List<OrderItem>();
        foreach (var item in body.Items.OrderBy(i => i.Index))
        {
            var bonus = Math.Min(Math.Floor(item.Amount / 2), Math.Floor(free));
            free -= bonus;
            var price = Math.Round((item.Amount - bonus) / item.Quantity, 2);
            items.Add(item with { Bonus = bonus, OldPrice = item.Amount / item.Quantity, Price = price, Amount = item.Amount - bonus, Discount = new Discount("None", 0, 0) });
        }
        var bonusTotal = items.Sum(i => i.Bonus ?? 0);
        Logged?.Invoke($"calculation for {body.ExternalId}: client {client} may use {bonusTotal}");
        return new PreAuthorizationResult(items.Sum(i => i.Amount), bonusTotal, 0, bonusTotal, items);
    }

    // Null when the client can't cover the bonuses.
    public PreAuthorizationResult PreAuthorize(PreAuthorization body)
    {
        var client = body.CardInfo?.QrNumber ?? 0;
        var bonuses = body.BonusTotal ?? body.Items.Sum(i => i.Bonus ?? 0);
        lock (gate)
        {
            Transactions.TryGetValue(body.ExternalId, out var own);
            if (!Clients.ContainsKey(client) || bonuses > Free(client) + (own?.Reserved ?? 0))
                return null;
            Transactions[body.ExternalId] = new Transaction { ClientId = client, Reserved = bonuses };
        }
        Logged?.Invoke($"preauthorization for {body.ExternalId}: client {client} reserves {bonuses}");
        return new PreAuthorizationResult(body.Total, bonuses, body.DiscountTotal ?? 0, bonuses, body.Items);
    }

    public Transaction Confirm(Confirmation body)
    {
        lock (gate)
        {
            if (!Transactions.TryGetValue(body.ExternalId, out var transaction) || transaction.Confirmed)
                return null;
            var client = Clients[transaction.ClientId];
            transaction.Spent = transaction.Reserved;
            transaction.Accrued = Math.Floor(body.Total * 0.05m);
            transaction.Confirmed = true;
            client.Balance += transaction.Accrued - transaction.Spent;
            Logged?.Invoke($"confirmation of {body.ExternalId}: client {client.Id} spent {transaction.Spent}, accrued {transaction.Accrued}, balance {client.Balance}");
            return transaction;
        }
    }

    public Transaction Refund(PreAuthorization body)
    {
        lock (gate)
        {
            if (!Transactions.TryRemove(body.ExternalId, out var transaction))
                return null;
            var client = Clients[transaction.ClientId];
            if (transaction.Confirmed)
                client.Balance += transaction.Spent - transaction.Accrued;
            Logged?.Invoke($"refund of {body.ExternalId}: client {client.Id} balance {client.Balance}");
            return transaction;
        }
    }
}
