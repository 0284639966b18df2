using System.Runtime.CompilerServices;

// The tests reach the internal placement and customisation code (handlers, drafts, rules).
[assembly: InternalsVisibleTo("BusbarPluginV2.Tests")]
