/*
 * Lists the discount kinds; None is zero, so it is the default value.
 */
namespace Deskfolio.Server.Models;

public enum DiscountKind
{
    None = 0,
    Percent = 1,
    Flat = 2
}
