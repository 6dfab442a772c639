/*
 * Immutable record pairing a user's name and email, compared by value.
 */
namespace PulseWidget.Models;

public sealed record UserInfo(string Name, string Email);
