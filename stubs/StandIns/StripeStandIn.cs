// A stand-in for Stripe's API (tokens, customers, charges) under /stripe/v1/, used by cyrelor's tests
// and local runs. It takes the form-encoded POSTs Stripe.net sends and answers the JSON objects
// Stripe.net parses. Every charge is declined (HTTP 402, card_declined) unless a test first calls
// POST /stripe/__standin/next-charge-succeeds, which lets exactly the next charge succeed.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace StandIns;

public sealed class StripeStandIn
{
    private readonly ConcurrentDictionary<string, JsonObject> _objects = new();
    private int _nextChargeSucceeds;

    public void Map(WebApplication app)
    {
        app.MapPost("/stripe/__standin/next-charge-succeeds", () =>
        {
            Interlocked.Exchange(ref _nextChargeSucceeds, 1);
            return Results.Json(new { next_charge = "succeeds" });
        });

        // Any non-empty bearer key passes this filter, unlike Stripe, which rejects keys that do
        // not belong to an account.
        var v1 = app.MapGroup("/stripe/v1").AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Request.Headers.Authorization.ToString().StartsWith("Bearer ") && ctx.HttpContext.Request.Headers.Authorization.ToString().Length > 7
                ? await next(ctx)
                : Error(401, "invalid_request_error", null, "You did not provide an API key. Provide it in the Authorization header as 'Bearer sk_...'."));

        v1.MapPost("/tokens", async (HttpRequest request) =>
        {
            var f = await Form(request);
            var number = (f.Get("card[number]") ?? "").Replace(" ", "");
            if (number.Length < 12 || !number.All(char.IsAsciiDigit) || !Luhn(number))
                return Error(402, "card_error", "incorrect_number", "Your card number is incorrect.", param: "number");
            if (!int.TryParse(f.Get("card[exp_month]"), out var month) || month is < 1 or > 12)
                return Error(402, "card_error", "invalid_expiry_month", "Your card's expiration month is invalid.", param: "exp_month");
            if (!int.TryParse(f.Get("card[exp_year]"), out var year) || year < 100) year += 2000;
            if (new DateTime(year, month, 1).AddMonths(1) <= DateTime.UtcNow)
                return Error(402, "card_error", "invalid_expiry_year", "Your card's expiration year is invalid.", param: "exp_year");
            var card = new JsonObject
            {
                ["id"] = NewId("card"), ["object"] = "card",
                ["brand"] = number[0] switch { '4' => "Visa", '5' or '2' => "MasterCard", '3' => "American Express", '6' => "Discover", _ => "Unknown" },
                ["last4"] = number[^4..], ["exp_month"] = month, ["exp_year"] = year,
                ["fingerprint"] = Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(number)))[..16],
                ["funding"] = "credit", ["country"] = "US", ["cvc_check"] = f.Get("card[cvc]") is null ? null : "unchecked",
                ["name"] = f.Get("card[name]"), ["currency"] = f.Get("card[currency]")?.ToLowerInvariant(),
                ["address_line1"] = f.Get("card[address_line1]"), ["address_line2"] = f.Get("card[address_line2]"),
                ["address_city"] = f.Get("card[address_city]"), ["address_state"] = f.Get("card[address_state]"),
                ["address_zip"] = f.Get("card[address_zip]"), ["address_country"] = f.Get("card[address_country]"),
                ["customer"] = null, ["metadata"] = new JsonObject(),
            };
            return Results.Json(Save(new JsonObject
            {
                ["id"] = NewId("tok"), ["object"] = "token", ["type"] = "card", ["card"] = card,
                ["client_ip"] = request.HttpContext.Connection.RemoteIpAddress?.ToString(),
                ["created"] = Now(), ["livemode"] = false, ["used"] = false,
            }));
        });

        v1.MapPost("/customers", async (HttpRequest request) =>
        {
            var f = await Form(request);
            var id = NewId("cus");
            JsonObject? card = null;
            if (f.Get("source") is { } source)
            {
                if (!_objects.TryGetValue(source, out var token) || (string?)token["object"] != "token")
                    return Error(400, "invalid_request_error", "resource_missing", $"No such token: '{source}'", param: "source");
                if ((bool)token["used"]!)
                    return Error(400, "invalid_request_error", "token_already_used", $"You cannot use a Stripe token more than once: {source}.", param: "source");
                token["used"] = true;
                card = token["card"]!.DeepClone().AsObject();
                card["customer"] = id;
            }
            JsonObject? address = f.Keys.Any(k => k.StartsWith("address[")) ? new JsonObject
            {
                ["line1"] = f.Get("address[line1]"), ["line2"] = f.Get("address[line2]"), ["city"] = f.Get("address[city]"),
                ["state"] = f.Get("address[state]"), ["postal_code"] = f.Get("address[postal_code]"), ["country"] = f.Get("address[country]"),
            } : null;
            return Results.Json(Save(new JsonObject
            {
                ["id"] = id, ["object"] = "customer", ["name"] = f.Get("name"), ["email"] = f.Get("email"),
                ["description"] = f.Get("description"), ["phone"] = f.Get("phone"), ["address"] = address,
                ["default_source"] = (string?)card?["id"], ["balance"] = 0, ["delinquent"] = false,
                ["created"] = Now(), ["livemode"] = false, ["metadata"] = new JsonObject(),
                ["sources"] = new JsonObject
                {
                    ["object"] = "list", ["has_more"] = false, ["url"] = $"/v1/customers/{id}/sources",
                    ["data"] = card is null ? new JsonArray() : new JsonArray(card),
                },
            }));
        });

        // An Idempotency-Key header is ignored here, unlike Stripe, which replays the first
        // response for a repeated key, so a retried request creates a second charge.
        v1.MapPost("/charges", async (HttpRequest request) =>
        {
            var f = await Form(request);
            if (!long.TryParse(f.Get("amount"), out var amount) || amount <= 0)
                return Error(400, "invalid_request_error", "parameter_missing", "Missing required param: amount.", param: "amount");
            if (f.Get("currency") is not { Length: 3 } currency)
                return Error(400, "invalid_request_error", "parameter_missing", "Missing required param: currency.", param: "currency");
            var customerId = f.Get("customer");
            JsonObject? customer = null;
            if (customerId is not null && (!_objects.TryGetValue(customerId, out customer) || (string?)customer["object"] != "customer"))
                return Error(400, "invalid_request_error", "resource_missing", $"No such customer: '{customerId}'", param: "customer");
            // Only the customer's first saved card can be charged; a source parameter is ignored,
            // unlike Stripe, which can charge a token or card passed as source.
            var card = customer?["sources"]?["data"]?.AsArray().FirstOrDefault()?.DeepClone();
            if (card is null)
                return Error(400, "invalid_request_error", "missing", "Cannot charge a customer that has no active card", param: "card");

            // The outcome depends only on this one-shot flag, which every charge resets to 0, and
            // not on the card number, unlike Stripe test mode, where test cards such as 4242 4242
            // 4242 4242 succeed and others decline by number.
            var succeeds = Interlocked.Exchange(ref _nextChargeSucceeds, 0) == 1;
            var charge = Save(new JsonObject
            {
                ["id"] = NewId("ch"), ["object"] = "charge", ["amount"] = amount, ["amount_captured"] = succeeds ? amount : 0,
                ["amount_refunded"] = 0, ["currency"] = currency.ToLowerInvariant(), ["customer"] = customerId,
                ["receipt_email"] = f.Get("receipt_email"), ["description"] = f.Get("description"),
                ["status"] = succeeds ? "succeeded" : "failed", ["paid"] = succeeds, ["captured"] = succeeds, ["refunded"] = false,
                ["failure_code"] = succeeds ? null : "card_declined", ["failure_message"] = succeeds ? null : "Your card was declined.",
                ["outcome"] = new JsonObject
                {
                    ["network_status"] = succeeds ? "approved_by_network" : "declined_by_network", ["risk_level"] = "normal",
                    ["reason"] = succeeds ? null : "generic_decline", ["type"] = succeeds ? "authorized" : "issuer_declined",
                    ["seller_message"] = succeeds ? "Payment complete." : "The bank did not return any further details with this decline.",
                },
                ["payment_method"] = (string?)card["id"], ["source"] = card,
                ["created"] = Now(), ["livemode"] = false, ["metadata"] = new JsonObject(),
            });
            if (succeeds) return Results.Json(charge);
            return Error(402, "card_error", "card_declined", "Your card was declined.", declineCode: "generic_decline", charge: (string?)charge["id"]);
        });

        // Objects live only in memory, so tokens, customers and charges from an earlier run are
        // not found after a restart.
        v1.MapGet("/{kind}/{id}", (string kind, string id) =>
            _objects.TryGetValue(id, out var found) && (string?)found["object"] + "s" == kind
                ? Results.Json(found)
                : Error(404, "invalid_request_error", "resource_missing", $"No such {kind.TrimEnd('s')}: '{id}'", param: "id"));
    }

    private JsonObject Save(JsonObject o) => _objects[(string)o["id"]!] = o;

    private static IResult Error(int status, string type, string? code, string message, string? param = null,
        string? declineCode = null, string? charge = null)
    {
        var error = new JsonObject { ["type"] = type, ["message"] = message };
        if (code is not null) error["code"] = code;
        if (declineCode is not null) error["decline_code"] = declineCode;
        if (param is not null) error["param"] = param;
        if (charge is not null) error["charge"] = charge;
        if (code is not null) error["doc_url"] = $"https://stripe.com/docs/error-codes/{code.Replace('_', '-')}";
        return Results.Json(new JsonObject { ["error"] = error }, statusCode: status);
    }

    private static async Task<Dictionary<string, string>> Form(HttpRequest request) =>
        request.HasFormContentType
            ? (await request.ReadFormAsync()).ToDictionary(p => p.Key, p => p.Value.ToString())
            : [];

    private static bool Luhn(string digits)
    {
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            var d = digits[^(i + 1)] - '0';
            sum += i % 2 == 1 ? (d * 2 > 9 ? d * 2 - 9 : d * 2) : d;
        }
        return sum % 10 == 0;
    }

    private static string NewId(string prefix) => prefix + "_standin" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

internal static class FormExtensions
{
    public static string? Get(this Dictionary<string, string> form, string key) =>
        form.TryGetValue(key, out var v) && v.Length > 0 ? v : null;
}
