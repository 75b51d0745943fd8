using System.Runtime.CompilerServices;

// The UI tests reach the forms' internal validation rules and the relay importer.
[assembly: InternalsVisibleTo("LantaNix.UI.Tests")]
