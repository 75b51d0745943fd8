using System.Runtime.CompilerServices;

// The playout host reads the runtime manifest and the secondary-event JSON with this assembly's own types.
[assembly: InternalsVisibleTo("LantaNix.Playout.Host")]
