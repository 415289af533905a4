/*
 * Lists the outcomes of schema validation, from unknown through several failure kinds to valid.
 */
namespace SnapDb.Tools
{
    public enum ValidateSchemaResult
    {
        Unknown,
        MissingSchema,
        CorruptionDetected,
        InvalidLastFileNumber,
        EntryTracingError,
        UnreachableEntriesDetected,
        Valid
    }
}
