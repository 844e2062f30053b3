namespace Garvavel.Core.Dwg.Engine
{
    /// <summary>
    /// The one shape for spawning and driving a Garvavel host binary. Each
    /// method runs the named phase to completion and returns a result rather
    /// than throwing, so callers fold a host failure into their existing
    /// refusal/result value instead of unwinding.
    /// </summary>
    public interface IEngineHost
    {
        /// <summary>Runs the DXF export phase: DWG in, DXF out.</summary>
        /// <returns>The host's result.</returns>
        /// <param name="dwgPath">The source .dwg to export.</param>
        /// <param name="dxfPath">The .dxf to write (the host creates it).</param>
        EngineHostResult DxfOut(string dwgPath, string dxfPath);

        /// <summary>Runs the apply phase: an edit-plan JSON in, a saved rebuilt .dwg out.</summary>
        /// <returns>The host's result.</returns>
        /// <param name="dwgPath">The source .dwg the plan was built against.</param>
        /// <param name="planPath">The edit-plan JSON to apply.</param>
        /// <param name="outDwgPath">The saved output .dwg.</param>
        /// <param name="forceRebuild">
        /// When true, asks the host to rebuild the output as a plain DWG;
        /// pass false for the CTB path.
        /// </param>
        EngineHostResult Apply(string dwgPath, string planPath, string outDwgPath, bool forceRebuild = false);

        /// <summary>Runs the self-check phase against real DWG files.</summary>
        /// <returns>The host's result.</returns>
        /// <param name="srcDwgPath">The source .dwg the check reads.</param>
        /// <param name="outDwgPath">Where the check writes its output.</param>
        /// <param name="planPath">The edit-plan JSON the check applies.</param>
        EngineHostResult SelfCheck(string srcDwgPath, string outDwgPath, string planPath);
    }
}
