// Part of the bonus-exchange server stand-in: the HTTP routes over Exchange.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BonusExchangeServer;

public static class Server
{
    public static WebApplication Create(Exchange exchange, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();

        app.MapPost("/register", (Registration body) =>
        {
            var (apiKey, storeId) = exchange.Register(body);
            return Results.Ok(new { apiKey, storeId });
        });

        var processing = app.MapGroup("/").AddEndpointFilter(async (context, next) =>
            exchange.IsKnownKey(context.HttpContext.Request.Headers["X-Api-Key"])
                ? await next(context)
                : Results.Text("Неизвестный ключ API", statusCode: 401));

        processing.MapGet("/clients/{id:int}", (int id) => Results.Ok(new
        {
            ownerInfo = exchange.Clients.TryGetValue(id, out var client) ? new { clientId = (int?)client.Id, name = client.Name } : null,
        }));

        processing.MapPost("/calculation", (PreAuthorization body) => Results.Ok(exchange.Calculate(body)));

        processing.MapPost("/preauthorization", (PreAuthorization body) => exchange.PreAuthorize(body) is { } result
            ? Results.Ok(result)
            : Results.Json(new PreAuthorizationResult(body.Total, exchange.Free(body.CardInfo?.QrNumber ?? 0), 0, 0, body.Items), statusCode: 409));

        processing.MapPost("/confirmation", (Confirmation body) => exchange.Confirm(body) is { } transaction
            ? Results.Ok(new { status = "confirmed", accrued = transaction.Accrued })
            : Results.Json(new { status = "failed", error = "Транзакция не найдена" }, statusCode: 404));

        processing.MapPost("/refund", (PreAuthorization body) => exchange.Refund(body) is { } transaction
            ? Results.Ok(new PreAuthorizationResult(body.Total, transaction.Spent, 0, transaction.Spent, body.Items))
            : Results.Text("Транзакция не найдена", statusCode: 404));

        return app;
    }
}
