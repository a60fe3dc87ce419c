/*
 * Three results of reading a coupon: none given, unreadable, or usable.
 */
namespace Evmeno.Desktop.Core;

public enum CouponParse
{
    Absent,
    Malformed,
    Valid
}
