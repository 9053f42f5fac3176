/*
 * Defines document types and statuses; Invoice and Draft are zero, so they are the defaults.
 */
namespace Deskfolio.Server.Models;

public enum DocumentType
{
    Invoice = 0,
    Estimate = 1
}

public enum DocumentStatus
{
    Draft = 0,
    Sent = 1,
    Paid = 2,
    Void = 3,
    Accepted = 4,
    Declined = 5
}
