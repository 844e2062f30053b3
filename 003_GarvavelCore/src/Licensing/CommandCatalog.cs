/*
 * Three fixed lookup tables of command class names, built once when the type loads and exposed
 * only through read-only interfaces, sort each command by how the licence gate treats it.
 */
using System.Collections.Generic;

namespace Garvavel.Core.Licensing
{
  // The command => gate policy mapping: which commands count as a trial use,
  // which are never gated, and which are not reachable from the host.
  public static class CommandCatalog
  {
    /// <summary>
    /// True charges a trial use and false marks a listed but free command. Keys compare ordinally
    /// and case-sensitively, and the indexer throws on an unlisted name, so look names up with
    /// TryGetValue.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, bool> CountsAsUse = new Dictionary<string, bool>
    {
      ["FixGibberishCommand"] = true,
      ["ApplyCtbCommand"] = true,
      ["LayerEditCommand"] = true,
      ["XrefEditCommand"] = true,
      ["RestoreToOriginalCommand"] = false,
      ["RestoreCtbCommand"] = false,
      ["RestoreLayerEditsCommand"] = false,
      ["RestoreXrefEditsCommand"] = false,
      ["AboutCommand"] = false,
      ["SettingsCommand"] = false,
      ["ReportIssueCommand"] = false,
    };

    public static readonly IReadOnlyCollection<string> NoGate = new[]
    {
      "LanguageToggleCommand",
      "SignInCommand",
      "OfflineActivationCommand",
      "SignOutCommand",
      "SolrivelCommand",
      "VitOfficeCommand",
    };

    public static readonly IReadOnlyCollection<string> NotReachable = new[]
    {
      "ApplyFontMapCommand",
      "ApplyHebrewOverlayCommand",
      "ArchiveShxCommand",
      "PreviewHebrewCommand",
      "RestoreShxCommand",
      "ReverseHebrewCommand",
      "ScanFontsCommand",
    };
  }
}
