/*
 * Holds a Document together with the snapshot span marking where insertion happens.
 */
using Microsoft.VisualStudio.Text;

namespace GitHub.Evvira;

public record AgentDocument(Document Document, SnapshotSpan InsertAt);
