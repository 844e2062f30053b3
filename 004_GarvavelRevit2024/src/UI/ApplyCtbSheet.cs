using System.Collections.Generic;
using System.IO;

namespace Garvavel.Revit2024.UI;

/// <summary>Row shown in the Apply CTB sheet.</summary>
public sealed class ApplyCtbLinkOption
{
    /// <summary>
    /// Plain data row; values are stored as given without checks.
    /// </summary>
    public ApplyCtbLinkOption(long elementIdValue, string displayName, string sourcePath,
        IReadOnlyList<string> availableCtbs, bool hasExistingRestore)
    {
        // Stores the raw ElementId value as a long, not a Revit ElementId.
        ElementIdValue = elementIdValue;
        DisplayName = displayName;
        SourcePath = sourcePath;
        AvailableCtbs = availableCtbs;
        HasExistingRestore = hasExistingRestore;
    }

    /// <summary>Revit ElementId value of the element this row stands for.</summary>
    public long ElementIdValue { get; }

    /// <summary>Display name of the row.</summary>
    public string DisplayName { get; }

    /// <summary>Source of the CTBs.</summary>
    public string SourcePath { get; }

    /// <summary>The .ctb file names available for this row.</summary>
    public IReadOnlyList<string> AvailableCtbs { get; }

    /// <summary>True when a restore already exists for this element.</summary>
    public bool HasExistingRestore { get; }
}

/// <summary>User's answer to the Apply CTB sheet.</summary>
public sealed class ApplyCtbChoice
{
    /// <summary>ElementId value of the selected row.</summary>
    public long SelectedElementIdValue { get; set; }

    /// <summary>True when the user limited the change to the active view.</summary>
    public bool PerViewOnly { get; set; }

    /// <summary>True when the user asked to restore the original CTB.</summary>
    public bool RestoreRequested { get; set; }

    /// <summary>True when the user asked to pick a .ctb file from disk.</summary>
    public bool PickRequested { get; set; }

    /// <summary>Path to the chosen .ctb file.</summary>
    public string CtbFilePath { get; set; } = "";
}
