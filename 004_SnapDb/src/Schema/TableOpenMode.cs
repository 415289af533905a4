/*
 * Lists three table open modes: new, open, and open-or-create.
 */
namespace SnapDb.Schema;

internal enum TableOpenMode
{
    New, Open, OpenOrCreate
}
