namespace Evmeno.Shell;

/// <summary>An app the picker can offer.</summary>
internal sealed record PickableApp(string Name, string Exe, string Value, string Folder, bool Running, string Icon);
