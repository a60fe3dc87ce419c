namespace Evmeno.Desktop.Core;

/// <summary>
/// A priced checkout quote, in the exact MINOR UNITS the backend priced it.
/// <b>The engine never recomputes any of these</b>: the backend owns pricing and
/// tax, and this engine carries the numbers straight from the server. Like
/// <see cref="LicenceVerdict"/>, <see cref="LicenceCheck"/> and
/// <see cref="EntitlementView"/>, this sits in the engine's dependency-free core;
/// the Storefront maps a <see cref="CheckoutQuoteResult"/> into its own
/// <c>CheckoutQuote</c>.
/// </summary>
/// <param name="Currency">The settlement currency.</param>
/// <param name="Months">The plan length the quote is for.</param>
/// <param name="AmountMinor">The gross amount, in minor units.</param>
/// <param name="DiscountMinor">The discount the backend applied, if any.</param>
/// <param name="FinalAmountMinor">What the buyer pays, in minor units.</param>
public sealed record CheckoutQuoteView(
    string Currency,
    int Months,
    long AmountMinor,
    long? DiscountMinor,
    long FinalAmountMinor);

/// <summary>
/// The result of getting the backend to <b>PRICE</b> a checkout
/// (<c>GET /api/v1/pricing/quote</c>), which is the Storefront's gate before a
/// hosted checkout is ever opened. The Storefront only <b>DISPLAYS</b> the
/// backend's price and never re-prices it, and the price is NOT entitlement.
/// </summary>
/// <param name="Ok">Whether a quote was returned and parsed.</param>
/// <param name="Quote">
/// The priced quote in minor units, or <see langword="null"/> when refused.
/// </param>
/// <param name="Reason">
/// Plain-language refusal copy for the Storefront checkout screen, or
/// <see langword="null"/> when a quote was returned.
/// </param>
/// <param name="Code">
/// The backend's own error code, or <see langword="null"/> when a quote was
/// returned.
/// </param>
public sealed record CheckoutQuoteResult(
    bool Ok,
    CheckoutQuoteView? Quote,
    string? Reason,
    string? Code)
{
    /// <summary>
    /// The only way to build an Ok quote result: Quote is set and Reason and Code are both null, so
    /// callers can branch on Ok alone. The quote is passed through unchanged, never re-priced.
    /// </summary>
    public static CheckoutQuoteResult Priced(CheckoutQuoteView quote) =>
        new(true, quote, null, null);

    /// <summary>
    /// A refusal always has Ok false and a null Quote. The reason is shown to the buyer, while code
    /// keeps the backend's own error code.
    /// </summary>
    public static CheckoutQuoteResult Refuse(string reason, string code) =>
        new(false, null, reason, code);
}
