namespace Deskfolio.Server.Services;

/// <summary>
/// Thrown by the service layer for expected business-rule violations, so
/// endpoints can translate them into the right HTTP status instead of letting
/// a 500 surface (e.g. editing a sent invoice, deleting a client that still has
/// documents, sending a document with no client).
/// </summary>
public sealed class DomainException : Exception
{
    public DomainException(string message, int statusCode) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }

    /// <summary>
    /// The factories fix the status to 400, 404 or 409; any other status code must go through the
    /// constructor.
    /// </summary>
    public static DomainException BadRequest(string message) => new(message, 400);
    public static DomainException NotFound(string message) => new(message, 404);
    public static DomainException Conflict(string message) => new(message, 409);
}
