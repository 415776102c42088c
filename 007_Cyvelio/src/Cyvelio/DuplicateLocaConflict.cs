/*
 * Holds one loca id together with the list of file names recorded for it.
 */
using System.Collections.Generic;

namespace Cyvelio;

public sealed record DuplicateLocaConflict(string LocaId, IReadOnlyList<string> Files);
