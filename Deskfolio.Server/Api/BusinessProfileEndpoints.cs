/*
 * Serves one business profile record over GET and PUT at the same route. GET returns the record
 * mapped to BusinessProfileDto, or a 200 with a null body when none exists yet. PUT creates the
 * record if needed, overwrites every field from the command, stamps the time, saves and returns
 * the result. Both handlers read through SingleOrDefaultAsync, so they rely on the table holding
 * at most one row and throw if there are more.
 */
using Deskfolio.Server.Data;
using Deskfolio.Server.Models;
using Microsoft.EntityFrameworkCore;

namespace Deskfolio.Server.Api;

/// <summary>Editable business defaults: logo, letterhead, banking, currency.</summary>
public record BusinessProfileDto(
    int Id,
    string? BusinessName,
    string? LogoPath,
    string? ContactEmail,
    string? ContactPhone,
    string? Address,
    string? BankDetails,
    string? TaxId,
    string? CurrencyCode,
    string? CurrencySymbol,
    DateTime UpdatedAtUtc);

/// <summary>
/// PUT body; every field is written over the stored value, so a null or omitted field clears it.
/// </summary>
public record BusinessProfileCommand(
    string? BusinessName,
    string? LogoPath,
    string? ContactEmail,
    string? ContactPhone,
    string? Address,
    string? BankDetails,
    string? TaxId,
    string? CurrencyCode,
    string? CurrencySymbol);

public static class BusinessProfileEndpoints
{
    public static void MapBusinessProfileEndpoints(this WebApplication app)
    {
        app.MapGet("/api/business-profile", async (DeskfolioDbContext db) =>
        {
            var profile = await db.BusinessProfiles.SingleOrDefaultAsync();
            return Results.Ok(profile is null ? null : ToDto(profile));
        });

        app.MapPut("/api/business-profile", async (DeskfolioDbContext db, BusinessProfileCommand command) =>
        {
            var profile = await db.BusinessProfiles.SingleOrDefaultAsync();
            // The first PUT against an empty table creates the single row.
            if (profile is null)
            {
                profile = new BusinessProfile();
                db.BusinessProfiles.Add(profile);
            }

            profile.BusinessName = command.BusinessName;
            profile.LogoPath = command.LogoPath;
            profile.ContactEmail = command.ContactEmail;
            profile.ContactPhone = command.ContactPhone;
            profile.Address = command.Address;
            profile.BankDetails = command.BankDetails;
            profile.TaxId = command.TaxId;
            profile.CurrencyCode = command.CurrencyCode;
            profile.CurrencySymbol = command.CurrencySymbol;
            // The timestamp comes from the server clock in UTC, never from the client.
            profile.UpdatedAtUtc = DateTime.UtcNow;

            // ToDto runs after the save, so the response maps the entity as it stands after
            // SaveChangesAsync.
            await db.SaveChangesAsync();
            return Results.Ok(ToDto(profile));
        });
    }

    private static BusinessProfileDto ToDto(BusinessProfile profile) => new(
        profile.Id,
        profile.BusinessName,
        profile.LogoPath,
        profile.ContactEmail,
        profile.ContactPhone,
        profile.Address,
        profile.BankDetails,
        profile.TaxId,
        profile.CurrencyCode,
        profile.CurrencySymbol,
        profile.UpdatedAtUtc);
}
