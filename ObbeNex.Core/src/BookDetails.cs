/*
 * Immutable record holding a book's id, title, recipient, and issue and expiry times.
 */
using System;

namespace ObbeNex.Core;

public sealed record BookDetails(Guid BookId, string Title, string Recipient, DateTimeOffset IssuedAtUtc, DateTimeOffset ExpiresAtUtc);
