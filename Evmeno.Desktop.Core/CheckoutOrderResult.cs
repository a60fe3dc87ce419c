namespace Evmeno.Desktop.Core;

/// <summary>
/// The result of getting the backend to <b>OPEN</b> a hosted checkout
/// (<c>POST /api/v1/checkout/orders</c>). The Storefront opens the
/// <c>checkout_url</c> in the browser and the payment settles <b>hosted</b>:
/// the card data never passes through this process. This is not entitlement.
/// </summary>
/// <param name="Ok">
/// Whether the order was opened or settled, and the response parsed.
/// </param>
/// <param name="CheckoutUrl">
/// The hosted-checkout URL — the one thing that opens the payment page — empty
/// when the order SETTLED at zero due, or <see langword="null"/> when refused.
/// </param>
/// <param name="Settled">True when the order settled at zero amount due.</param>
/// <param name="AmountMinor">The amount the order was opened at.</param>
/// <param name="Reason">
/// Plain-language refusal copy for the Storefront, or <see langword="null"/> when
/// the order was opened.
/// </param>
/// <param name="Code">
/// The backend's own error code, or <see langword="null"/> when the order was
/// opened.
/// </param>
public sealed record CheckoutOrderResult(
    bool Ok,
    string? CheckoutUrl,
    bool Settled,
    long AmountMinor,
    string? Reason,
    string? Code)
{
    /// <summary>
    /// Settled is always false here, and the url is the page the Storefront opens.
    /// </summary>
    public static CheckoutOrderResult Open(string url, long amount) =>
        new(true, url, false, amount, null, null);

    /// <summary>
    /// Zero-due settlement: Ok is true, but CheckoutUrl is empty, not null, so there is no payment
    /// page to open. Settled is what tells this apart from Open.
    /// </summary>
    public static CheckoutOrderResult SettledOrder(long amount) =>
        new(true, "", true, amount, null, null);

    /// <summary>
    /// A refusal always has a null CheckoutUrl and AmountMinor 0, so an empty url only ever means a
    /// settled order.
    /// </summary>
    public static CheckoutOrderResult Refuse(string reason, string code) =>
        new(false, null, false, 0, reason, code);
}
