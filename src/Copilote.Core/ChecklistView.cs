/*
 * Immutable display record for a checklist step, with separate satisfied and completed flags.
 */
namespace Copilote.Core;

public sealed record ChecklistView(
    string Id,
    string Label,
    string Callout,
    bool Satisfied,
    bool Completed);
