namespace Deskfolio.Server.Services;

/// <summary>
/// How many clients, documents and payments demo data loaded or cleared.
/// </summary>
public sealed record DemoDataResult(int Clients, int Documents, int Payments);
