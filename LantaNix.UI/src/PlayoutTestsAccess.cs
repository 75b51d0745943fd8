using System.Runtime.CompilerServices;

// The playout workspace's tests reach its internal schedule helpers (timecode, undo stack).
[assembly: InternalsVisibleTo("LantaNix.UI.Playout.Tests")]
