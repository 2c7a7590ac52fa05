// Stand-in for the game's assembly (RoR2 and EntityStates): R2API's stand-in reaches the stat hook
// and the language table through these internals, as the real library does through its hooks.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("R2API")]
