/*
 * Five categories a script line can be classified into.
 */
namespace ValsaNex.Features.Assistant;

public enum ScriptLineKind { Blank, Comment, Read, Change, Remote }
