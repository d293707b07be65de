/*
 * Whether the game runs as the full or the trial edition.
 */
namespace SkyCarpet.Licensing;

enum Edition
{
    Full,
    Trial,
}
