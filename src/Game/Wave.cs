/*
 * Record of robber, gull and brute counts, compared by value.
 */
namespace SkyCarpet.Game;

public sealed record Wave(int Robbers, int Gulls, int Brutes);
